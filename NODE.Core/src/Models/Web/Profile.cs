namespace NODE.Core.Models.Web;

/// <summary>
/// A profile as the web service sends it, with portable pages whose mappings name their
/// parameter instead of pointing at a local row.
/// </summary>
public class Profile
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Version { get; set; }
    public List<ExportedProfilePage> Pages { get; set; } = new List<ExportedProfilePage>();
}
