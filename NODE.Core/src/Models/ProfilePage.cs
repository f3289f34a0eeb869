using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace NODE.Core.Models;

/// <summary>
/// One page of a profile: the mappings of parameters to the device's controls shown together.
/// </summary>
public class ProfilePage
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Order of the page within the profile; -1 marks the page that collects unsorted parameters.
    /// </summary>
    public int PageIndex { get; set; }

    [Required, StringLength(255)]
    public string PageName { get; set; } = string.Empty;

    public int ProfileId { get; set; }

    [JsonIgnore]
    [ForeignKey("ProfileId")]
    public Profile Profile { get; set; }

    public ICollection<ParameterMapping> ParameterMappings { get; set; } = new List<ParameterMapping>();
}
