using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// What the web service knows about a plugin: its sync state, default profile, image and
/// background blobs, category, colours and shorter parameter names.
/// </summary>
public class MetaDataDTO
{
    public SyncStatusEnum Status { get; set; }

    /// <summary>
    /// Cloud id of the plugin.
    /// </summary>
    public int PluginId { get; set; }

    public int? DefaultProfileId { get; set; }
    public string? ImageBlobName { get; set; }
    public string? BackgroundBlobName { get; set; }
    public string? TallavikCategory { get; set; }
    public int ParameterCount { get; set; }
    public int? PrimaryColor { get; set; }
    public int? SecondaryColor { get; set; }

    /// <summary>
    /// Parameter name to shorter display name.
    /// </summary>
    public Dictionary<string, string>? AlternateParameterPairs { get; set; }
}
