using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// State of an uploaded plugin in the web service: the guid of its sync entry, its cloud id and
/// status.
/// </summary>
public class MetaDataStateDTO
{
    public Guid Guid { get; set; }
    public int PluginId { get; set; }
    public SyncStatusEnum Status { get; set; }
}
