/*
 * Holds a list of unvalidated user screenshots and a separate total count.
 */
namespace NODE.Core.Models.Web.DTO;

public class UnvalidatedUserScreenshotsDTO
{
    public List<UnvalidatedUserScreenshotDTO> Screenshots { get; set; } = new();
    public int TotalCount { get; set; }
}
