using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// A scanned plugin with its parameters, as uploaded to the web service.
/// </summary>
public class PluginDTO
{
    public string Name { get; set; }
    public string Vendor { get; set; }
    public string Version { get; set; }
    public string? BundleName { get; set; }
    public string Category { get; set; }
    public PluginFormat PluginFormat { get; set; }
    public PluginType PluginType { get; set; }
    public List<ParameterDTO> Parameters { get; set; } = new();
}
