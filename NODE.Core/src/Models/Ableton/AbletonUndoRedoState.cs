namespace NODE.Core.Models.Ableton;

/// <summary>
/// JSON of the remote script's undo/redo state message.
/// </summary>
public class AbletonUndoRedoState
{
    public bool can_undo { get; set; }
    public bool can_redo { get; set; }
}
