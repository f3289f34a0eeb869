/*
 * Stores one image's bytes for a plugin id together with its creation time; Id is the key and
 * every other field is required.
 */
using System.ComponentModel.DataAnnotations;

namespace NODE.Core.Models.PluginScan;

public class PluginScanImage
{
    [Key]
    public int Id { get; set; }
    [Required]
    public int PluginId { get; set; }
    [Required]
    public byte[] ImageData { get; set; } 
    [Required]
    public DateTime CreatedAt { get; set; }
}
