/*
 * Pairs a Plugin with its profile name and id, the profiler tool version, and flags for custom
 * instructions and user-made images.
 */
namespace NODE.Core.Models.Web.DTO;

public class PluginWithMetaDataAndProfileDataDTO
{
    public Plugin Plugin { get; set; }
    public string ProfileName { get; set; } = string.Empty;
    public int ProfileId { get; set; }
    public string ProfilerToolVersion { get; set; }
    public bool ProfileCustomInstructionUsed { get; set; } = false;
    public bool ImageIsUserCreated { get; set; } = false;
}
