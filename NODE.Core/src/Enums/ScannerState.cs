/*
 * Four scanner states, from Idle (0) to Rescan (3).
 */
namespace NODE.Core.Enums;

public enum ScannerState
{
    Idle,
    Scanning,
    Done,
    Rescan
}
