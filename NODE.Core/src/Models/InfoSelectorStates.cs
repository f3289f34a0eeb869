using NODE.Core.Enums;

namespace NODE.Core.Models;

/// <summary>
/// Lights of the two selector modes: left for track selection, right for preset selection.
/// </summary>
public class InfoSelectorStates
{
    public InfoSelector LeftState { get; set; } = InfoSelector.Off;
    public InfoSelector RightState { get; set; } = InfoSelector.Off;
}
