namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// One page of plugins to look up by their cloud ids.
/// </summary>
public class PluginIdBatchDTO
{
    public List<int> PluginIds { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
}
