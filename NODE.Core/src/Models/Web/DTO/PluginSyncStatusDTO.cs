/*
 * Links a local id and a plugin id to a sync status, an optional state Guid, a patch flag and the
 * update time.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

public class PluginSyncStatusDTO
{
    public int LocalId { get; set; }
    public Guid? SyncStateGuid { get; set; }
    public int PluginId { get; set; }
    public SyncStatusEnum SyncStatus { get; set; }
    public bool NeedsPatching { get; set; } = false;
    public DateTime LastUpdatedAt { get; set; }
}
