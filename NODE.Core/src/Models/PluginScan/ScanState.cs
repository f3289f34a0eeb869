/*
 * Reports scanner progress as total, scanned and failed counts and the current plugin, with the
 * state starting at Idle.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.PluginScan;

public class ScanState
{
    public int TotalPlugins { get; set; } = 0;
    public int ScannedCount { get; set; } = 0;
    public int FailedCount { get; set; } = 0;
    public string? CurrentPlugin { get; set; } = null;
    public ScannerState State { get; set; } = ScannerState.Idle;
}
