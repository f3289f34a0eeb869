/*
 * Lists a plugin's id, name, vendor, version, bundle name and format for transfer.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

public class PluginWithIdDTO
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Vendor { get; set; }
    public string Version { get; set; }
    public string BundleName { get; set; }
    public PluginFormat PluginFormat { get; set; }
}
