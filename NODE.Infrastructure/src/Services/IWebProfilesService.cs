using NODE.Core.Models.Web;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Service for accessing profiles on the online profiles database.
/// </summary>
public interface IWebProfilesService
{
    /// <summary>
    /// Event that is emitted when the web profiles service communicates to the web service.
    /// </summary>
    event EventHandler CloudActivity;

    /// <summary>
    /// Converts a web profile into a local profile.
    /// </summary>
    /// <param name="webProfile">The web profile.</param>
    /// <param name="parameters">The parameters of the plugin.</param>
    NODE.Core.Models.Profile ConvertWebProfileToProfile(Profile webProfile, List<NODE.Core.Models.Parameter> parameters);

    #region Web service methods

    /// <summary>
    /// Get a profile.
    /// </summary>
    /// <param name="id">The database identifier of the profile.</param>
    Task<Profile> GetProfile(int id);

    /// <summary>
    /// Report a profile.
    /// </summary>
    /// <param name="id">The database identifier of the profile.</param>
    Task<bool> ReportProfile(int id);

    #endregion
}
