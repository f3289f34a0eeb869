/*
 * Background image ids start at 1, so AbletonDefault is 3.
 */
namespace NODE.Core.Enums;

public enum DefaultBackgroundImages
{
    Default = 1,
    GarrotiaDefault,
    AbletonDefault,
}
