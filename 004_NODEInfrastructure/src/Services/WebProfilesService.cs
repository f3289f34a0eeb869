using NODE.Core.Enums;
using NODE.Core.Models;
using Newtonsoft.Json;
using System.Text;
using System.Net.Http.Headers;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Fetches and reports cloud profiles. Every call goes through PostAsync, which adds the token
    /// and the app version, as in WebPluginsService.
    /// </summary>
    public class WebProfilesService : IWebProfilesService
    {
        private readonly ILoggerService _loggerService;
        private readonly HttpClient _httpClient;
        private readonly ISqliteNodeDatabaseService _sqliteNodeDatabaseService;
        private readonly IWebAuthenticationService _webAuthenticationService;
        public event EventHandler? CloudActivity;
        private readonly string _loggerPrefix = "WEB:PROFILES";

        public WebProfilesService(ILoggerService loggerService, HttpClient httpClient, ISqliteNodeDatabaseService sqliteNodeDatabaseService, IWebAuthenticationService webAuthenticationService)
        {
            _loggerService = loggerService;
            _httpClient = httpClient;
            _sqliteNodeDatabaseService = sqliteNodeDatabaseService;
            _webAuthenticationService = webAuthenticationService;
        }

        /// <summary>
        /// Builds a local AI profile from a cloud profile. Pages keep their order as page indexes.
        /// Each mapping is matched to the plugin's parameter by unique id, then by index and name,
        /// then by name; mappings whose parameter the plugin lacks are left out. The result is not
        /// the default profile and has no plugin or cloud id yet; the caller sets those.
        /// </summary>
        public NODE.Core.Models.Profile ConvertWebProfileToProfile(NODE.Core.Models.Web.Profile webProfile, List<NODE.Core.Models.Parameter> parameters)
        {
            List<ProfilePage> pages = new List<ProfilePage>();
            int pageIndex = 0;
            foreach (ExportedProfilePage webPage in webProfile.Pages ?? new List<ExportedProfilePage>())
            {
                ProfilePage page = new ProfilePage
                {
                    PageName = webPage.PageName,
                    PageIndex = pageIndex++,
                    ParameterMappings = new List<ParameterMapping>()
                };

                foreach (ExportedParameterMapping webMapping in webPage.ParameterMappings)
                {
                    NODE.Core.Models.Parameter? parameter =
                        parameters.FirstOrDefault(p => !string.IsNullOrEmpty(webMapping.ParameterUniqueId) && p.UniqueId == webMapping.ParameterUniqueId)
                        ?? parameters.FirstOrDefault(p => p.Index == webMapping.ParameterIndex && p.Name == webMapping.ParameterName)
                        ?? parameters.FirstOrDefault(p => p.Name == webMapping.ParameterName);

                    if (parameter == null)
                    {
                        _loggerService.LogWarning($"Parameter {webMapping.ParameterName} of cloud profile {webProfile.Name} not found in plugin", _loggerPrefix);
                        continue;
                    }

                    page.ParameterMappings.Add(new ParameterMapping
                    {
                        Parameter = parameter,
                        ParameterId = parameter.Id,
                        DeviceIndex = webMapping.DeviceIndex,
                        ControlType = webMapping.ControlType,
                        ControlBehaviorType = webMapping.ControlBehaviorType,
                        Steps = (ushort)webMapping.Steps,
                        MinValue = webMapping.MinValue,
                        MaxValue = webMapping.MaxValue
                    });
                }

                pages.Add(page);
            }

            return new NODE.Core.Models.Profile
            {
                Name = webProfile.Name,
                Version = webProfile.Version,
                ProfileType = ProfileType.AI,
                ProfilePages = pages
            };
        }

        public async Task<NODE.Core.Models.Web.Profile> GetProfile(int id)
        {
            try
            {
                return await PostAsync<int, NODE.Core.Models.Web.Profile>("Profiles/GetProfile", id);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// True when the service accepted the report; a failure is logged and gives false.
        /// </summary>
        public async Task<bool> ReportProfile(int id)
        {
            try
            {
                await PostAsync<int, object>("Profiles/ReportProfile", id);
                return true;
            }
            catch (Exception ex)
            {
                _loggerService.LogError($"Failed to report profile {id}: {ex.Message}", _loggerPrefix);
                return false;
            }
        }

        #region POST METHODS
        /// <summary>
        /// Same request handling as WebPluginsService.PostAsync: bearer token from the database,
        /// refreshed when expired, plus the App-Version header. All failures come out as a plain
        /// Exception whose message starts with "Failed to perform POST request to {url}:".
        /// </summary>
        private async Task<TResult> PostAsync<TRequest, TResult>(string url, TRequest requestBody)
        {
            try
            {
                _loggerService.LogDebug($"POST: {url}", _loggerPrefix);
                Token? tokenObject = await _sqliteNodeDatabaseService.GetToken();
                if (tokenObject == null || string.IsNullOrEmpty(tokenObject.AccessToken))
                {
                    throw new Exception("Access token is null or empty");
                }

                string? appVersion = await _sqliteNodeDatabaseService.GetAppVersion();
                if (appVersion == null)
                {
                    throw new Exception("App version is null");
                }

                if (Infrastructure.Helpers.TokenHelper.AccessTokenExpired(tokenObject))
                {
                    var refreshResult = await _webAuthenticationService.RefreshTokenAsync();
                    if (!refreshResult)
                    {
                        throw new UnauthorizedAccessException("Failed to refresh access token");
                    }
                    tokenObject = await _sqliteNodeDatabaseService.GetToken() ?? tokenObject;
                }

                using var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(JsonConvert.SerializeObject(requestBody), Encoding.UTF8, "application/json")
                };

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokenObject.AccessToken);
                request.Headers.Add("App-Version", appVersion);

                var response = await _httpClient.SendAsync(request);
                CloudActivity?.Invoke(this, EventArgs.Empty);

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    try
                    {
                        return JsonConvert.DeserializeObject<TResult>(responseBody)!;
                    }
                    catch (Exception ex)
                    {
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
                    if (!string.IsNullOrEmpty(errorResponse) && errorResponse == "App is out of date.")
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
