/*
 * Points to one user screenshot awaiting validation by id, plugin name and URL.
 */
namespace NODE.Core.Models.Web.DTO;

public class UnvalidatedUserScreenshotDTO
{
    public int UserImageId { get; set; }
    public string PluginName { get; set; }
    public string ImageUrl { get; set; }
}
