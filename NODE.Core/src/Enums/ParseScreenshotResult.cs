/*
 * Screenshot parse results with explicit values 0 to 2.
 */
namespace NODE.Core.Enums
{
    public enum ParseScreenshotResult
    {
        Parsed = 0,
        Failed = 1,
        ParsedWithScreenshotUpdate = 2
    }
}
