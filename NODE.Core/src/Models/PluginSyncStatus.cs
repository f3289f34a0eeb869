using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NODE.Core.Enums;

namespace NODE.Core.Models;

/// <summary>
/// Local record of where a plugin stands in the cloud sync.
/// </summary>
public class PluginSyncStatus
{
    [Key]
    public int Id { get; set; }

    public int PluginId { get; set; }

    [JsonIgnore]
    [ForeignKey("PluginId")]
    public Plugin Plugin { get; set; }

    public SyncStatusEnum Status { get; set; }

    public DateTime LastSyncedAt { get; set; }

    /// <summary>
    /// Id of the plugin in the cloud; 0 until the cloud has it.
    /// </summary>
    public int CloudPluginId { get; set; }

    /// <summary>
    /// Identifies this sync entry towards the cloud.
    /// </summary>
    public Guid Guid { get; set; }
}
