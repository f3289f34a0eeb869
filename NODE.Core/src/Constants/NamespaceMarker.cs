namespace NODE.Core.Constants;

/// <summary>
/// Keeps the namespace NODE.Core.Constants, which infrastructure files import, in the assembly.
/// </summary>
internal static class NamespaceMarker
{
}
