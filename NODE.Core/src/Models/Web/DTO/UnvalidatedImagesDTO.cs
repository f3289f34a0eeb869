/*
 * Holds a list of unvalidated images and a total count kept apart from it.
 */
namespace NODE.Core.Models.Web.DTO;

public class UnvalidatedImagesDTO
{
    public List<UnvalidatedImageDTO> Images { get; set; } = new();
    public int TotalCount { get; set; }
}
