namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// One page of plugins to look up by their identifying fields; LocalIds[i] is the local id of
/// PluginInfos[i].
/// </summary>
public class PluginInfoBatchDTO
{
    public List<int> LocalIds { get; set; } = new();
    public List<PluginInfoDTO> PluginInfos { get; set; } = new();
    public int Page { get; set; }
    public int PageSize { get; set; }
}
