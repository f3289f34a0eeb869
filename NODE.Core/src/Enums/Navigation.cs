/*
 * Codes 0 to 4 read from status bits 28 to 30, with None as 0.
 */
namespace NODE.Core.Enums;

public enum Navigation
{
    None,
    Up,
    Down,
    Left,
    Right
}
