/*
 * Describes a Cubase track: its required name, index, track total and plugin count.
 */
namespace NODE.Core.Models.Cubase;

public class CubaseTrackInfo
{
    public required string Name { get; set; }
    public int Index { get; set; }
    public int NumberOfTracks { get; set; }
    public int NumberOfPluginsOnTrack { get; set; }
}
