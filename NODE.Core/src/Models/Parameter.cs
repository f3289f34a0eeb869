using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;

namespace NODE.Core.Models;

/// <summary>
/// One parameter of a plugin as the scanner or the DAW reports it.
/// </summary>
public class Parameter
{
    [Key]
    public int Id { get; set; }

    /// <summary>
    /// Position of the parameter in the plugin, as the DAW numbers it.
    /// </summary>
    public int Index { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Shorter display name from the cloud; the device shows it instead of Name when set.
    /// </summary>
    public string? AlternateName { get; set; }

    /// <summary>
    /// Number of values the parameter can take; 0 means continuous.
    /// </summary>
    public int Steps { get; set; }

    public bool Automatable { get; set; }

    public bool Discrete { get; set; }

    public bool Bypass { get; set; }

    public string? DefaultValue { get; set; }

    public string? Orientation { get; set; }

    public string? Unit { get; set; }

    public List<string>? ValueStrings { get; set; }

    /// <summary>
    /// Identifier the plugin gives the parameter; stable across versions, unlike Index.
    /// </summary>
    public string UniqueId { get; set; } = string.Empty;

    public int PluginId { get; set; }

    [JsonIgnore]
    [ForeignKey("PluginId")]
    public Plugin Plugin { get; set; }
}
