/*
 * Four selector states numbered 0 to 3, with Top first.
 */
namespace NODE.Core.Enums;

public enum InfoSelector
{
    Top = 0,
    Bottom,
    On,
    Off,
}
