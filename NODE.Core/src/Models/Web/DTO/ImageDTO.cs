namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// A plugin screenshot uploaded to the web service with the plugin's identifying fields.
/// </summary>
public class ImageDTO
{
    public byte[] ImageData { get; set; }
    public string PluginName { get; set; }
    public string PluginVendor { get; set; }
    public string PluginVersion { get; set; }
    public string? BundleName { get; set; }
}
