namespace NODE.Core.Models.Web.DTO;

/// <summary>
/// Named by IWebPrimaryDatabaseService only (server side); no member is used here.
/// </summary>
public class PluginsListDTO
{
}
