/*
 * Holds an application's identifier, name and version text together.
 */
namespace NODE.Core.Models;

public class AppVersionInfo
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
}
