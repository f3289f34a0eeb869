/*
 * Eleven DAW commands, numbered 0 to 10 in declaration order.
 */
namespace NODE.Core.Enums;

public enum DawCommandType
{
    NextDevice,
    PreviousDevice,
    NextPage,
    PreviousPage,
    Undo,
    Redo,
    BypassToggle,
    NextTrack,
    PreviousTrack,
    NextPreset,
    PreviousPreset
}
