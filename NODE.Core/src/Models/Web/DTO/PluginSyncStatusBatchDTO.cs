/*
 * Carries one page of plugin sync statuses with its page number and size.
 */
namespace NODE.Core.Models.Web.DTO;

public class PluginSyncStatusBatchDTO
{
    public int Page { get; set; }
    public int PageSize { get; set; }
    public List<PluginSyncStatusDTO> PluginSyncStatuses { get; set; } = new();
}
