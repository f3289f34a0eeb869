/*
 * Database entity storing raw background image bytes, with an optional blob name.
 */
using System.ComponentModel.DataAnnotations;

namespace NODE.Core.Models;

public class BackgroundImage
{
    [Key]
    public int Id { get; set; }

    [Required]
    public byte[] ImageData { get; set; }
    
    public string? BlobName { get; set; }
}
