/*
 * Repeats PluginWithIdDTO's fields and adds the profiler tool version, which defaults to an empty
 * string.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.Web.DTO;

public class PluginsWithProfilerVersionDTO
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Vendor { get; set; }
    public string Version { get; set; }
    public string BundleName { get; set; }
    public PluginFormat PluginFormat { get; set; }
    public string ProfilerToolVersion { get; set; } = string.Empty;
}
