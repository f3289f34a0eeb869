/*
 * User preferences stored as JSON by SettingsService: preferred DAW, plugin folders, startup and
 * tray flags, scanner parallelism and timeout, device LED and fine-tuning levels, and an Ableton
 * user folder. When the JSON lacks a property, System.Text.Json leaves the initializer value in
 * place, so these initializers are also the defaults for older files.
 */
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using NODE.Core.Enums;

namespace NODE.Infrastructure.Services;

public class Settings
{
    public DAW PreferedDAW { get; set; }
    /// <summary>
    /// GetVST3PluginLocations adds the default VST3 directory to a loaded copy of this list, so the
    /// stored list may not contain it.
    /// </summary>
    public List<string> PluginFolders { get; set; } = [];
    public bool AutoStart { get; set; } = false;
    public bool KeepInTray { get; set; } = false;
    public bool UseWebAPIProfiler { get; set; } = true;
    public bool ShowChangelog { get; set; } = true;
    public int ParallelScannerProcesses { get; set; } = 4;
    public float PluginScannerTimeout { get; set; } = 1;
    
    
    #region Dial R
    /// <summary>
    /// Empty means no serial stored; SetGarrotiaSerialNumber turns null into empty.
    /// </summary>
    public string GarrotiaSerialNumber { get; set; } = string.Empty;
    
    public LEDIntensity LedIntensity { get; set; } = LEDIntensity.High;
    public FineTuningGranularity TuningGranularity { get; set; } = FineTuningGranularity.Medium;
    #endregion
    
    
    #region Posh Adding
    public string AbletonUserFolderLocation { get; set; } = string.Empty;
    #endregion
}
