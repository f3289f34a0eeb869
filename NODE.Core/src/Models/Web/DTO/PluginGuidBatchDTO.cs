namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// One page of sync states to look up by their guids.
/// </summary>
public class PluginGuidBatchDTO
{
    public List<Guid> PluginGuids { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
}
