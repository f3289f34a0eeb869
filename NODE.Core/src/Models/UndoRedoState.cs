namespace NODE.Core.Models;

/// <summary>
/// Whether the DAW can undo and redo right now.
/// </summary>
public class UndoRedoState
{
    public bool CanUndo { get; set; }
    public bool CanRedo { get; set; }

    /// <summary>
    /// True when the other state differs from this one in either flag.
    /// </summary>
    public bool GetStatesDifferent(UndoRedoState other)
    {
        if (other == null)
        {
            return false;
        }

        return CanUndo != other.CanUndo || CanRedo != other.CanRedo;
    }
}
