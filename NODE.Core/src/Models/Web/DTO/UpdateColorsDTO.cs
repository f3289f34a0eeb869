/*
 * Sets a plugin's primary and secondary colours, each held as an unsigned 32-bit value.
 */
namespace NODE.Core.Models.Web.DTO;

public class UpdateColorsDTO
{
    public int PluginId { get; set; }
    public uint PrimaryColor { get; set; }
    public uint SecondaryColor { get; set; }
}
