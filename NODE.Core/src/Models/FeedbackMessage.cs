using NODE.Core.Enums;

namespace NODE.Core.Models;

/// <summary>
/// One message from the DAW link; Type says what Data holds (DeviceInfo, ParameterInfo,
/// ParameterInfoSimple, TrackInfo, UndoRedoState, PresetInfo, or nothing).
/// </summary>
public class FeedbackMessage
{
    public FeedbackType Type { get; set; }
    public object? Data { get; set; }
}
