using NODE.Core.Enums;
using NODE.Core.Models;

namespace NODE.Infrastructure.Services
{
    /// <summary>
    /// Fetches and reports cloud profiles. Every call goes through WebPluginsService's PostAsync,
    /// which adds the token and the app version.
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

        private Task<TResult> PostAsync<TRequest, TResult>(string url, TRequest requestBody) =>
            WebPluginsService.PostAsync<TRequest, TResult>(url, requestBody, _loggerService, _loggerPrefix, _httpClient, _sqliteNodeDatabaseService, _webAuthenticationService, () => CloudActivity?.Invoke(this, EventArgs.Empty));
    }
}
