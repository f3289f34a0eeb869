/*
 * Describes one plugin instance's identity and its position by track and plugin slot.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models;

public class DeviceInfo
{
    public string? Name { get; set; }
    public string? Vendor { get; set; }
    public string? Version { get; set; }
    public int NumParameters { get; set; }
    public int TrackIndex { get; set; }
    public int PluginIndex { get; set; }
    public int NumPlugins { get; set; }
    public PluginFormat Format { get; set; }

    /// <summary>
    /// Joins identity and position with underscores, so the same plugin on another track gets
    /// another key; null text parts become empty, and NumParameters and NumPlugins are left out.
    /// </summary>
    public string ToCacheKey()
    {
        return $"{Name}_{Vendor}_{Version}_{Format.ToString()}_{TrackIndex}_{PluginIndex}";
    }
}
