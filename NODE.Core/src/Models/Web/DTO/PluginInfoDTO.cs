using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// The fields that identify a plugin to the web service.
/// </summary>
public class PluginInfoDTO
{
    public string Name { get; set; }
    public string Vendor { get; set; }
    public string Version { get; set; }
    public string? BundleName { get; set; }
    public PluginFormat PluginFormat { get; set; }
}
