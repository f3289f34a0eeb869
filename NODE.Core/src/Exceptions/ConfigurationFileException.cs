namespace NODE.Core.Exceptions;

/// <summary>
/// A configuration file could not be read or written.
/// </summary>
public class ConfigurationFileException : Exception
{
    public ConfigurationFileException(string message) : base(message)
    {
    }
}
