namespace NODE.Core.Models.Web;

/// <summary>
/// A plugin as the web service knows it.
/// </summary>
public class Plugin
{
    public string Name { get; set; } = string.Empty;
    public string Vendor { get; set; } = string.Empty;
}
