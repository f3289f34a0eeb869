namespace NODE.Core.Enums;

/// <summary>
/// Control kinds with explicit values 1 to 8, leaving 0 undefined.
/// </summary>
public enum ControlType
{
    Knob = 1,
    Button = 2,
    Bypass = 3,
    PresetBank = 4,
    Toggle = 5,
    Trigger = 6,
    TextInput = 7,
    Hierarchy = 8,
}
