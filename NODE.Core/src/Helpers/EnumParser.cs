using NODE.Core.Enums;

namespace NODE.Core.Helpers;

/// <summary>
/// Turns the scanner's format and type text into the plugin enums.
/// </summary>
public static class EnumParser
{
    /// <summary>
    /// Takes a format name ("VST3", "AudioUnit", "VST", "CLAP", "AAX") or a bundle extension
    /// (".vst3", ".component", ".vst", ".dll", ".clap", ".aaxplugin"); anything else is UNKNOWN.
    /// </summary>
    public static PluginFormat ParseFormatFromString(string? format)
    {
        if (string.IsNullOrWhiteSpace(format))
        {
            return PluginFormat.UNKNOWN;
        }

        string value = format.Trim().TrimStart('.').ToLowerInvariant();
        switch (value)
        {
            case "vst3":
                return PluginFormat.VST3;
            case "au":
            case "audiounit":
            case "audio unit":
            case "audio_unit":
            case "auv3":
            case "component":
            case "appex":
                return PluginFormat.AU;
            case "vst":
            case "vst2":
            case "dll":
                return PluginFormat.VST;
            case "clap":
                return PluginFormat.CLAP;
            case "aax":
            case "aaxplugin":
                return PluginFormat.AAX;
            default:
                return PluginFormat.UNKNOWN;
        }
    }

    /// <summary>
    /// Instrument when the text names an instrument or synth (e.g. "Instrument|Synth"), Effect
    /// otherwise.
    /// </summary>
    public static PluginType ParseTypeFromString(string? type)
    {
        if (!string.IsNullOrWhiteSpace(type))
        {
            string value = type.ToLowerInvariant();
            if (value.Contains("instrument") || value.Contains("synth") || value.Contains("generator"))
            {
                return PluginType.Instrument;
            }
        }

        return PluginType.Effect;
    }
}
