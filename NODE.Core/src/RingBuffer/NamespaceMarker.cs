namespace NODE.Core.RingBuffer;

/// <summary>
/// Keeps the namespace NODE.Core.RingBuffer, which infrastructure files import, in the assembly.
/// </summary>
internal static class NamespaceMarker
{
}
