namespace NODE.Core.Interface.Services;

/// <summary>
/// Keeps the namespace NODE.Core.Interface.Services, which infrastructure files import, in the assembly.
/// </summary>
internal static class NamespaceMarker
{
}
