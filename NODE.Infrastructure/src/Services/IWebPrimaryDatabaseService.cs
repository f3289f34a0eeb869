/*
 * Declares the asynchronous data-access contract for the web primary database, covering plugins,
 * plugin metadata and its states, parameters, profiles and their plugin mappings, and user images.
 * Every method except GetDatabasePath and InitializeDatabase returns a Task, so callers await each
 * query or write. InitializeDatabase is the one synchronous setup call, and two read-only
 * properties report whether initialization failed and the error text. Most paged queries take page
 * and pageSize and return a list DTO rather than a bare list.
 */
using NODE.Core.Models.Web.DTO;
using NODE.Core.Enums;
using NODE.Core.Models.Web;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Service interface for accessing the web primary database
/// </summary>
public interface IWebPrimaryDatabaseService
{
    /// <summary>
    /// Error message of the database initialization
    /// </summary>
    string DatabaseInitializationError { get; }

    /// <summary>
    /// Whether the database initialization failed
    /// </summary>
    bool DatabaseInitializationFailed { get; }

    #region Web service database access methods

    /// <summary>
    /// Creates a metadata state
    /// </summary>
    Task CreateMetaDataState(MetaDataState metaDataState);

    /// <summary>
    /// Creates a plugin
    /// </summary>
    Task<int> CreatePlugin(Plugin plugin);

    /// <summary>
    /// Gets a plugin
    /// </summary>
    Task<Plugin> GetPlugin(string name, string vendor, string version, string bundleName, PluginFormat pluginFormat);

    /// <summary>
    /// Creates a profile
    /// </summary>
    Task CreateProfile(Profile profile);

    /// <summary>
    /// Creates a mapping between a profile and a plugin
    /// </summary>
    Task CreateProfilePluginMapping(ProfilePluginMapping profilePluginMapping);

    /// <summary>
    /// Gets the path of the database
    /// </summary>
    string GetDatabasePath();

    /// <summary>
    /// Takes a whole Plugin as the search input and returns a Plugin and an int together as one
    /// tuple, so callers get both from a single awaited call.
    /// </summary>
    Task<(Plugin, int)> GetLatestPluginMatchingWithWebProfileParametersAndMetaData(Plugin plugin);

    Task<int> GetLatestWebServiceProfileId(int pluginId);

    Task<int> GetLatestWebServiceProfileVersion(int pluginId);

    Task<int> GetMetaDataJobsWithoutImagesWithPagination(int page, int pageSize);

    /// <summary>
    /// Metadata states can be fetched singly by Guid here, or as a list keyed by plugin id through
    /// GetMetaDataStates.
    /// </summary>
    Task<MetaDataState> GetMetaDataState(Guid guid);

    Task<List<MetaDataState>> GetMetaDataStates(int pluginId);

    Task<int> GetNumberOfJobsWithoutMetaData();

    Task<int> GetNumberOfMetaDataJobsByStatus(SyncStatusEnum status);

    Task<List<Parameter>> GetParametersForPluginWithLongNames(int pluginId, int limit);

    Task<PluginMetaData> GetPluginMetaData(int id);

    Task<PluginMetaData> GetPluginMetaDataByImageStorageLink(string imageStorageLink);

    Task<PluginsListDTO> GetPluginsByVendorWithPagination(string vendor, int page, int pageSize);

    Task<PluginsListDTO> GetPluginsLikeNameWithPagination(string name, int page, int pageSize);

    Task<List<Plugin>> GetPluginsWithoutMetaData(int limit);

    Task<PluginsListDTO> GetPluginsWithPagination(int page, int pageSize);

    Task<int> GetNumberOfPlugins();

    Task<int> GetNumberOfProcessingPlugins();

    Task<int> GetNumberOfUnvalidatedImages();

    Task<int> GetNumberOfPluginMetaDataWithoutImages();

    Task<List<Plugin>> GetPluginsWithSameNumberOfParameters(string name, string vendor, string bundleName, int nParameters);

    /// <summary>
    /// This method and the two after it return the same PluginSyncStatusDTO list shape, keyed by
    /// Guid, by int plugin id, or by PluginInfoDTO, so callers can use whichever identifier they
    /// hold.
    /// </summary>
    Task<List<PluginSyncStatusDTO>> GetPluginSyncStatusesByGuid(List<Guid> guids);

    Task<List<PluginSyncStatusDTO>> GetPluginSyncStatusesById(List<int> pluginIds);

    Task<List<PluginSyncStatusDTO>> GetPluginSyncStatusesByInfo(List<PluginInfoDTO> pluginInfos);

    /// <summary>
    /// This overload and the next share a name and return type; one takes a PluginInfoDTO and the
    /// other takes four strings with no PluginFormat, unlike GetPlugin.
    /// </summary>
    Task<Plugin> GetPluginWithMetaData(PluginInfoDTO pluginInfoDTO);

    Task<Plugin> GetPluginWithMetaData(string name, string vendor, string version, string bundleName);

    Task<Plugin> GetPluginWithMetaDataById(int id);

    Task<PluginWithMetaDataAndProfileDataDTO> GetPluginWithMetaDataAndDefaultProfileIdAndNameById(int id);

    Task<Plugin> GetPluginWithParametersAndMetaDataById(int id);

    Task<Plugin> GetFirstPluginWithParametersAndMetaDataFromMetaDataId(int id);

    Task<Profile> GetProfileById(int id);

    Task<List<Profile>> GetProfilesByPluginId(int pluginId);

    Task<UnvalidatedImagesDTO> GetUnvalidatedImagesWithPagination(int page, int pageSize);

    Task<UserImage> GetUserScreenshotAndPluginMetaDataByUserImageId(int id);

    Task UpdateUserScreenshot(UserImage userImage);

    Task SetOtherImagesApprovedForPlugin(int pluginId);

    Task<UnvalidatedUserScreenshotsDTO> GetUnvalidatedUserScreenshotsWithPagination(int page, int pageSize);

    /// <summary>
    /// The bool parameter lets one call either set or clear the rejection status of a user image.
    /// </summary>
    Task SetUserScreenshotRejectionStatus(int userImageId, bool rejected);

    /// <summary>
    /// Initializes the database
    /// </summary>
    void InitializeDatabase();

    /// <summary>
    /// Returns only a bool, so callers can check for a plugin without receiving the Plugin itself.
    /// </summary>
    Task<bool> PluginExists(Plugin plugin);

    Task UpdateMetaData(PluginMetaData metaData);

    Task UpdateMetaDataState(MetaDataState metaDataState);

    Task UpdatePlugin(Plugin plugin);

    Task<MetaDataListDTO> GetMetaDataWithFilteringAndPagination(MetaDataFilterDTO filterDTO);

    Task<PluginMetaData> GetLatestMetaDataWithImageDataForPlugin(Plugin plugin);

    Task<List<PluginMetaData>> GetMatchingPluginMetaDatasWithoutImageData(Plugin plugin);

    Task<int> GetNumberOfPluginsWithoutAutoGenProfile();

    Task<List<Plugin>> GetPluginsWithoutAutoGenProfile(int numberOfPluginsToGet);

    /// <summary>
    /// Takes only the int id, so callers need no loaded Plugin to delete one.
    /// </summary>
    Task DeletePlugin(int pluginId);

    Task<PluginsListDTO> GetPluginsWithoutParameters(int limit);

    Task CreateUserImage(UserImage userImage);

    /// <summary>
    /// Marks profile as reported
    /// </summary>
    /// <param name="profileId">Id of the profile</param>
    /// <param name="userId">Uuid of the user</param>
    Task SetProfileReport(int profileId, string userId);

    Task<List<int>> GetPluginIdsWithOpenAIQuotaExceeded(int limit);

    /// <summary>
    /// Takes the whole Plugin rather than an id, unlike most single-record lookups here.
    /// </summary>
    Task<CustomProfilerInstructions> GetCustomProfilerInstructions(Plugin plugin);

    Task<List<PluginsWithProfilerVersionDTO>> GetLatestPluginsWithProfilerVersionByVendor(string vendor);
    #endregion
}
