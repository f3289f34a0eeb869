using System.ComponentModel.DataAnnotations;
using NODE.Core.Enums;

namespace NODE.Core.Models;

/// <summary>
/// One scanned plugin with its parameters, profiles, image and configuration files.
/// </summary>
public class Plugin
{
    [Key]
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Vendor { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    /// <summary>
    /// Category assigned by the cloud; null until the cloud metadata has been fetched.
    /// </summary>
    public string? TallavikCategory { get; set; }

    public PluginFormat Format { get; set; }

    public PluginType Type { get; set; }

    public string Path { get; set; } = string.Empty;

    public string Identifier { get; set; } = string.Empty;

    public string? BundleName { get; set; }

    public bool ScanningFailed { get; set; }

    public string? ScanningErrorMessage { get; set; }

    public SyncStatus SyncStatus { get; set; }

    /// <summary>
    /// Id of the background image shown on the device; ids up to the number of default images
    /// refer to the built-in backgrounds.
    /// </summary>
    public uint BackgroundImageId { get; set; }

    public uint PrimaryColor { get; set; }

    public uint SecondaryColor { get; set; }

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<Parameter> Parameters { get; set; } = new List<Parameter>();

    public ICollection<Profile> Profiles { get; set; } = new List<Profile>();

    public ICollection<ConfigurationFile> ConfigurationFiles { get; set; } = new List<ConfigurationFile>();

    public Image? Image { get; set; }
}
