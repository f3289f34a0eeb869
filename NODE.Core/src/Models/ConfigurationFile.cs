/*
 * Database entity tracking a configuration file's version, storage path, type, content and
 * processing outcome, optionally linked to a plugin.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using NODE.Core.Enums;

namespace NODE.Core.Models;

public class ConfigurationFile
{
    [Key] public int Id { get; set; }
    
    /// <summary>
    /// New records start as Pending.
    /// </summary>
    public ConfigurationFileStatus Status { get; set; } = ConfigurationFileStatus.Pending;
    
    [Required, StringLength(255)] public string Version { get; set; } = string.Empty;
    
    [Required, StringLength(1024)] public string Path { get; set; } = string.Empty;

    public ConfigurationFileType Type { get; set; }

    [StringLength(1024)] public string? ErrorMessage { get; set; }

    /// <summary>
    /// MaxLength without a size leaves the content column unbounded.
    /// </summary>
    [MaxLength] public string? Content { get; set; }

    public int? PluginId { get; set; }

    /// <summary>
    /// Kept out of JSON so serialized output carries only PluginId.
    /// </summary>
    [JsonIgnore]
    [ForeignKey("PluginId")]
    public Plugin? Plugin { get; set; }
    
    /// <summary>
    /// Counts attempts and starts at zero.
    /// </summary>
    public int RetryCount { get; set; } = 0;
}
