namespace NODE.Infrastructure.Services;

/// <summary>
/// Severity level of a log message.
/// </summary>
public enum LogLevel
{
    /// <summary>
    /// These are declared in the order Info, Debug, Warning, Error, so Info has a lower underlying
    /// value than Debug.
    /// </summary>
    Info,
    Debug,
    Warning,
    Error
}
