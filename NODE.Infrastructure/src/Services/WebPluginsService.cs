/*
 * Sends plugin and image requests to the web API as JSON POSTs that carry the stored bearer token
 * and the app version. Each public method chooses an endpoint plus request and result types, then
 * calls the private PostAsync. That method binds this service's logger, client, store and
 * authentication service and raises CloudActivity. The shared static PostAsync reads the stored
 * token and app version, refreshes an expired token through the authentication service, sends the
 * request and turns every non-success status into an exception. Every failure inside that path
 * reaches the caller as a plain Exception whose message begins with the failing URL.
 */
using NODE.Core.Models;
using NODE.Core.Models.Web.DTO;
using Newtonsoft.Json;
using System.Text;
using System.Net.Http.Headers;

namespace NODE.Infrastructure.Services
{
    public class WebPluginsService : IWebPluginsService
    {
        private readonly ILoggerService _loggerService;
        private readonly HttpClient _httpClient;
        private readonly ISqliteNodeDatabaseService _sqliteNodeDatabaseService;
        private readonly IWebAuthenticationService _webAuthenticationService;
        public event EventHandler? CloudActivity;
        private readonly string _loggerPrefix = "WEB:PLUGINS";

        public WebPluginsService(ILoggerService loggerService, HttpClient httpClient, ISqliteNodeDatabaseService sqliteNodeDatabaseService, IWebAuthenticationService webAuthenticationService)
        {
            _loggerService = loggerService;
            _httpClient = httpClient;
            _sqliteNodeDatabaseService = sqliteNodeDatabaseService;
            _webAuthenticationService = webAuthenticationService;
        }

        /// <summary>
        /// Rethrows as a plain Exception with the same message, so callers see PostAsync's text
        /// including its URL prefix. The methods below repeat this pattern.
        /// </summary>
        public async Task<MetaDataDTO> GetPluginMetaData(PluginInfoDTO pluginInfo)
        {
            try
            {
                return await PostAsync<PluginInfoDTO, MetaDataDTO>("Plugins/GetPluginMetaData", pluginInfo);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends the bare id as the JSON body, so an id of 42 is posted as the text 42.
        /// </summary>
        public async Task<MetaDataDTO> GetPluginMetaData(int metaDataId)
        {
            try
            {
                return await PostAsync<int, MetaDataDTO>("Plugins/GetPluginMetaDataById", metaDataId);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// A Guid serializes as a quoted string, so the body is the guid in double quotes.
        /// </summary>
        public async Task<MetaDataStateDTO> GetPluginMetaDataState(Guid guid)
        {
            try
            {
                return await PostAsync<Guid, MetaDataStateDTO>("Plugins/GetPluginMetaDataState", guid);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }
        public Task<MetaDataDTO> GetPluginMetaDataByPluginId(int pluginId)
        {
            try
            {
                return PostAsync<int, MetaDataDTO>("Plugins/GetPluginMetaDataByPluginId", pluginId);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// The three overloads of GetPluginSyncStatusBatch are picked by batch type at compile
        /// time. Each posts to its own endpoint, and all share one result type.
        /// </summary>
        public Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginIdBatchDTO pluginBatch)
        {
            try
            {
                return PostAsync<PluginIdBatchDTO, PluginSyncStatusBatchDTO>("Plugins/GetPluginSyncStatusBatchByIds", pluginBatch);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginInfoBatchDTO pluginInfoBatch)
        {
            try
            {
                return PostAsync<PluginInfoBatchDTO, PluginSyncStatusBatchDTO>("Plugins/GetPluginSyncStatusBatchByInfo",pluginInfoBatch);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public Task<PluginSyncStatusBatchDTO> GetPluginSyncStatusBatch(PluginGuidBatchDTO pluginGuidBatchDTO)
        {
            try
            {
                return PostAsync<PluginGuidBatchDTO, PluginSyncStatusBatchDTO>("Plugins/GetPluginSyncStatusBatchByGuid", pluginGuidBatchDTO);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// UploadPlugin, PatchPlugin and PatchPluginParameterUniqueIds all post a full PluginDTO
        /// and expect a MetaDataStateDTO; they differ only in endpoint.
        /// </summary>
        public async Task<MetaDataStateDTO> UploadPlugin(PluginDTO pluginDTO)
        {
            try
            {
                return await PostAsync<PluginDTO, MetaDataStateDTO>("Plugins/UploadPlugin", pluginDTO);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public async Task<MetaDataStateDTO> PatchPlugin(PluginDTO pluginDTO)
        {
            try
            {
                return await PostAsync<PluginDTO, MetaDataStateDTO>("Plugins/PatchPlugin", pluginDTO);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        public async Task<MetaDataStateDTO> PatchPluginParameterUniqueIds(PluginDTO pluginDTO)
        {
            try
            {
                return await PostAsync<PluginDTO, MetaDataStateDTO>("Plugins/PatchPluginParameterUniqueIds", pluginDTO);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns false when the post completes with success, and true only when the failure text
        /// contains the phrase below. PostAsync wraps messages as "Failed to perform POST request
        /// to url: Bad request: body", so Contains still finds the phrase behind that prefix.
        /// </summary>
        public async Task<bool> UploadImage(ImageDTO imageDTO)
        {
            try
            {
                var response = await PostAsync<ImageDTO, object>("Image/UploadImage", imageDTO);
                return false;
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("Plugin metadata not found"))
                {
                    return true;
                }
                else
                {
                    throw new Exception(ex.Message);
                }
            }
        }

        #region POST METHODS
        /// <summary>
        /// Binds this instance's dependencies to the static PostAsync and passes a callback that
        /// raises CloudActivity with this service as sender.
        /// </summary>
        private Task<TResult> PostAsync<TRequest, TResult>(string url, TRequest requestBody) =>
            PostAsync<TRequest, TResult>(url, requestBody, _loggerService, _loggerPrefix, _httpClient, _sqliteNodeDatabaseService, _webAuthenticationService, () => CloudActivity?.Invoke(this, EventArgs.Empty));

        /// <summary>
        /// The request handling itself, shared with WebProfilesService; cloudActivity stands for the
        /// calling service's CloudActivity event.
        /// </summary>
        internal static async Task<TResult> PostAsync<TRequest, TResult>(string url, TRequest requestBody, ILoggerService loggerService, string loggerPrefix, HttpClient httpClient,
            ISqliteNodeDatabaseService sqliteNodeDatabaseService, IWebAuthenticationService webAuthenticationService, Action cloudActivity)
        {
            // Every exception below, including UnauthorizedAccessException, is caught by the outer
            // handler and rethrown as a plain Exception. Callers can therefore tell failures apart
            // only by message text.
            try
            {
                loggerService.LogDebug($"POST: {url}", loggerPrefix);
                Token? tokenObject = await sqliteNodeDatabaseService.GetToken();
                if (tokenObject == null || string.IsNullOrEmpty(tokenObject.AccessToken))
                {
                    throw new Exception("Access token is null or empty");
                }

                // The app version is needed for the App-Version header, and a null value aborts
                // the request before any network call.
                string? appVersion = await sqliteNodeDatabaseService.GetAppVersion();
                if (appVersion == null)
                {
                    throw new Exception("App version is null");
                }

                // An expired access token is refreshed before sending, and a failed refresh aborts
                // the request. The token is then read again so that the new access token goes into
                // this request's header.
                if (Infrastructure.Helpers.TokenHelper.AccessTokenExpired(tokenObject))
                {
                    var refreshResult = await webAuthenticationService.RefreshTokenAsync();
                    if (!refreshResult)
                    {
                        throw new UnauthorizedAccessException("Failed to refresh access token");
                    }
                    // If the store returns null after a successful refresh, the earlier token
                    // object is kept, and it still holds the old access token.
                    tokenObject = await sqliteNodeDatabaseService.GetToken() ?? tokenObject;
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json")
                };

                // The bearer header is set on each request from the stored token instead of
                // relying on client defaults.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenObject.AccessToken);
                request.Headers.Add("App-Version", appVersion);

                var response = await httpClient.SendAsync(request);
                // CloudActivity fires once a response arrives, whatever its status. It does not
                // fire when SendAsync throws or when an earlier check aborts.
                cloudActivity();

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    try
                    {
                        return JsonConvert.DeserializeObject<TResult>(responseBody)!;
                    }
                    catch (Exception ex)
                    {
                        // A body that does not match TResult throws here, naming the expected
                        // type. The outer handler then wraps this message again.
                        throw new Exception($"Failed to deserialize {typeof(TResult).Name}: {ex.Message}");
                    }
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    throw new UnauthorizedAccessException("Access token is invalid or expired");
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
                {
                    var errorResponse = await response.Content.ReadAsStringAsync();
                    // Only a body equal to this exact text maps to the update message. Any other
                    // 400 body is reported as "Bad request:" followed by the body.
                    if(!string.IsNullOrEmpty(errorResponse) && errorResponse == "App is out of date.")
                    {
                        throw new Exception("App is out of date. Please update to the latest version.");
                    }
                    throw new Exception($"Bad request: {errorResponse}");
                }
                else
                {
                    throw new Exception($"Request failed with status code {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to perform POST request to {url}: {ex.Message}");
            }
        }
        #endregion
    }
}
