namespace NODE.Core.Models;

/// <summary>
/// Brightness of the device's status LEDs: 0 undo, 1 redo, 2 bypass.
/// </summary>
public class LEDStates
{
    public byte[] values { get; set; } = new byte[3];
}
