namespace NODE.Core.Models;

/// <summary>
/// Plugins stored more than once for the same name, vendor and path.
/// </summary>
public class DuplicatePluginGroup
{
    public string Name { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public List<Plugin> Plugins { get; set; } = new List<Plugin>();
}
