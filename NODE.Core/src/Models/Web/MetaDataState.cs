namespace NODE.Core.Models.Web;

/// <summary>
/// Web service record named by IWebPrimaryDatabaseService only (server side); no member is used
/// here.
/// </summary>
public class MetaDataState
{
}
