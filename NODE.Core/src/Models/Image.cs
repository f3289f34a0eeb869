/*
 * Database entity storing a plugin's image bytes with a sync status and optional blob name, tied
 * to exactly one plugin by PluginId.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NODE.Core.Enums;

namespace NODE.Core.Models;

public class Image
{
    [Key]
    public int Id { get; set; }

    public int PluginId { get; set; }

    [Required]
    public byte[] ImageData { get; set; }

    public SyncStatus SyncStatus { get; set; }
    
    public string? BlobName { get; set; }
    
    /// <summary>
    /// Kept out of JSON so serialized output carries only PluginId.
    /// </summary>
    [JsonIgnore]
    [ForeignKey("PluginId")]
    public Plugin Plugin { get; set; } = null;
}
