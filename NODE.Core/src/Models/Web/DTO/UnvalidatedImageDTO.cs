/*
 * Points to one image awaiting validation by metadata id, plugin name and URL.
 */
namespace NODE.Core.Models.Web.DTO;

public class UnvalidatedImageDTO
{
    public int MetaDataId { get; set; }
    public string PluginName { get; set; }
    public string ImageUrl { get; set; }
}
