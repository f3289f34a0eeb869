namespace NODE.Core.Helpers;

/// <summary>
/// Plugin helpers imported with "using static" by the AI assistance code.
/// </summary>
public static class PluginHelpers
{
}
