namespace NODE.Core.Models;

/// <summary>
/// The track selected in the DAW.
/// </summary>
public class TrackInfo
{
    public string Name { get; set; } = string.Empty;
    public int Index { get; set; }
    public int NumberOfTracks { get; set; }
    public int NumberOfPlugins { get; set; }

    /// <summary>
    /// Track colour as the DAW gives it, RGB packed into an int.
    /// </summary>
    public int Color { get; set; }
}
