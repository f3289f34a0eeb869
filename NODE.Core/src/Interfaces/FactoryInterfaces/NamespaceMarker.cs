namespace NODE.Core.Interfaces.FactoryInterfaces;

/// <summary>
/// Keeps the namespace NODE.Core.Interfaces.FactoryInterfaces, which infrastructure files import, in the assembly.
/// </summary>
internal static class NamespaceMarker
{
}
