using System.Text.Json.Serialization;

namespace NODE.Core.Models.Ableton;

/// <summary>
/// Content of a plug-in configuration (.appc) file: which parameters Live shows, in which slots.
/// </summary>
public class AbletonPluginConfiguration
{
    public string DeviceId { get; set; } = string.Empty;
    public AbletonPluginConfigurationMpeSettings MpeSettings { get; set; } = new AbletonPluginConfigurationMpeSettings();
    public List<AbletonPluginConfigurationGroup> Groups { get; set; } = new List<AbletonPluginConfigurationGroup>();

    /// <summary>
    /// Version of this program that wrote the file; a file without this key was made by the user.
    /// </summary>
    [JsonPropertyName("NODE-version")]
    public string NodeVersion { get; set; } = string.Empty;

    /// <summary>
    /// Version of the plugin the file was written for.
    /// </summary>
    public string PluginVersion { get; set; } = string.Empty;
}

/// <summary>
/// A named group of parameters in the configuration file.
/// </summary>
public class AbletonPluginConfigurationGroup
{
    public string Name { get; set; } = string.Empty;
    public List<AbletonPluginConfigurationParameter> Parameters { get; set; } = new List<AbletonPluginConfigurationParameter>();
}

/// <summary>
/// A parameter by its plugin id and the slot (column XSlot, row YSlot) Live shows it in.
/// </summary>
public class AbletonPluginConfigurationParameter
{
    public string Name { get; set; } = string.Empty;
    public int Id { get; set; }
    public int XSlot { get; set; }
    public int YSlot { get; set; }
}

/// <summary>
/// MPE section of the configuration file; written empty.
/// </summary>
public class AbletonPluginConfigurationMpeSettings
{
}
