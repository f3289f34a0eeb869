using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NODE.Core.Enums;

namespace NODE.Core.Models;

/// <summary>
/// A layout of a plugin's parameters on the device, page by page.
/// </summary>
public class Profile
{
    public Profile()
    {
    }

    /// <summary>
    /// Copies the stored fields of another profile, leaving Id unset and pages empty, so the copy
    /// is inserted as a new row.
    /// </summary>
    public Profile(Profile other)
    {
        Name = other.Name;
        AlternateProfileName = other.AlternateProfileName;
        PluginId = other.PluginId;
        IsDefault = other.IsDefault;
        IsUserProfile = other.IsUserProfile;
        CloudProfileId = other.CloudProfileId;
        CreatedAt = other.CreatedAt;
        UpdatedAt = other.UpdatedAt;
        OwnerId = other.OwnerId;
        ProfileType = other.ProfileType;
        Version = other.Version;
        PrimaryColorOverride = other.PrimaryColorOverride;
        SecondaryColorOverride = other.SecondaryColorOverride;
    }

    [Key]
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Name shown in the profile list, derived from Name.
    /// </summary>
    [NotMapped]
    public string AlternateProfileName { get; set; } = string.Empty;

    public int PluginId { get; set; }

    [JsonIgnore]
    [ForeignKey("PluginId")]
    public Plugin Plugin { get; set; }

    public bool IsDefault { get; set; }

    public bool IsUserProfile { get; set; }

    /// <summary>
    /// Id of the profile in the cloud; 0 when it did not come from the cloud.
    /// </summary>
    public int CloudProfileId { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public Guid OwnerId { get; set; }

    public ProfileType ProfileType { get; set; }

    public int Version { get; set; }

    /// <summary>
    /// Colours used instead of the plugin's when not 0.
    /// </summary>
    public uint PrimaryColorOverride { get; set; }

    public uint SecondaryColorOverride { get; set; }

    public ICollection<ProfilePage> ProfilePages { get; set; } = new List<ProfilePage>();

    /// <summary>
    /// PageIndex of the page shown on the device.
    /// </summary>
    [NotMapped]
    public int currentPageIndex { get; set; }

    [NotMapped]
    public int trackIndex { get; set; }

    [NotMapped]
    public int pluginIndex { get; set; }

    /// <summary>
    /// Set while the profile is being loaded onto the device for the current plugin.
    /// </summary>
    [NotMapped]
    public bool beingSetup { get; set; }

    /// <summary>
    /// Gives mappings without a step count the step count of their parameter in the plugin, and
    /// runs every mapping's Steps setter again so the device resolution follows.
    /// </summary>
    public void SetSteps(Plugin plugin)
    {
        if (ProfilePages == null)
        {
            return;
        }

        foreach (var page in ProfilePages)
        {
            if (page.ParameterMappings == null)
            {
                continue;
            }

            foreach (var mapping in page.ParameterMappings)
            {
                var parameter = mapping.Parameter
                                ?? plugin?.Parameters?.FirstOrDefault(p => p.Id == mapping.ParameterId);
                if (mapping.Steps == 0 && parameter != null && parameter.Steps > 0)
                {
                    mapping.Steps = (ushort)parameter.Steps;
                }
                else
                {
                    mapping.Steps = mapping.Steps;
                }
            }
        }
    }
}
