namespace NODE.Core.Models.Ableton;

/// <summary>
/// JSON of the remote script's track info message.
/// </summary>
public class AbletonTrackInfo
{
    public string name { get; set; } = string.Empty;
    public int index { get; set; }
    public int n_tracks { get; set; }

    /// <summary>
    /// RGB packed into an int, as Live gives track colours.
    /// </summary>
    public int color { get; set; }
}
