namespace NODE.Core.Enums;

/// <summary>
/// Order must be kept, because the values follow the external list named below.
/// </summary>
public enum PluginFormat
{
    // These are the enums for the plugin format from the JUCE framework. New entries should be added at the end.

    UNKNOWN, VST3, AU, ABLETON_INTERNAL, VST, CLAP, AAX, Max4Live
}
