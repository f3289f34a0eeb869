namespace NODE.Core.Interfaces;

/// <summary>
/// Keeps the namespace NODE.Core.Interfaces, which infrastructure files import, in the assembly.
/// </summary>
internal static class NamespaceMarker
{
}
