namespace NODE.Core.Models.Ableton;

/// <summary>
/// JSON of the remote script's device info message; property names are the message keys.
/// </summary>
public class AbletonDeviceInfo
{
    public string class_name { get; set; } = string.Empty;
    public string version { get; set; } = string.Empty;

    /// <summary>
    /// "VST", "AU", or anything else for Ableton's own devices.
    /// </summary>
    public string format { get; set; } = string.Empty;

    /// <summary>
    /// Counts the device's On switch as well.
    /// </summary>
    public int num_parameters { get; set; }
    public int device_id { get; set; }
    public int n_devices { get; set; }
}
