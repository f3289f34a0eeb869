namespace NODE.Infrastructure.Services;

/// <summary>
/// Name, vendor and version of a scanned plugin, as looked up for a DAW device.
/// </summary>
public class PluginInfo
{
    public string Name { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
