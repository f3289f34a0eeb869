namespace NODE.Infrastructure.Services;

/// <summary>
/// A plugin found on disk (or an AU identifier) with the version read from its metadata; empty
/// when none was found.
/// </summary>
public class PluginFile
{
    public string Path { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
