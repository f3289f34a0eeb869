/*
 * Talks to the web API's account endpoints to register, log in and refresh tokens, and keeps the
 * resulting tokens in the SQLite node store. Registration, login and refresh each post a JSON
 * body, parse the reply as a LoginResponse and store a new Token whose expiry times are computed
 * locally from the moment the reply arrives. Login and refresh also set the bearer header on this
 * service's HttpClient, but only login records roles in memory. GetLoginInfo rebuilds a
 * LoginResponse from the stored token plus those in-memory roles, so the roles stay empty until
 * LoginAsync succeeds on this instance.
 */
using NODE.Core.Models;
using Newtonsoft.Json;
using NODE.Core.Models.Authentication;
using System.Net.Http.Headers;
using System.Text;

namespace NODE.Infrastructure.Services
{
    public class WebAuthenticationService : IWebAuthenticationService
    {
        private readonly ILoggerService _logger;
        private readonly HttpClient _httpClient;
        private readonly ISqliteNodeDatabaseService _sqliteNodeDatabaseService;
        /// <summary>
        /// The expiry lengths are added to DateTime.UtcNow when a reply is handled; they are not
        /// read from the reply. A reply handled at 12:00 UTC gives an access expiry of 12:55 and a
        /// refresh expiry 13 days later at 12:00.
        /// </summary>
        private const int accessTokenExpirationMinutes = 55;
        private const int refreshTokenExpirationDays = 13;
        private readonly string _loggerPrefix = "AUTH";
        /// <summary>
        /// Holds the roles from the last successful LoginAsync on this instance. Registration and
        /// refresh leave it unchanged, and GetLoginInfo returns this list.
        /// </summary>
        List<string> userRoles = [];

        public WebAuthenticationService(ILoggerService loggerService, HttpClient httpClient, ISqliteNodeDatabaseService sqliteNodeDatabaseService)
        {
            _logger = loggerService;
            _httpClient = httpClient;
            _sqliteNodeDatabaseService = sqliteNodeDatabaseService;
        }

        /// <summary>
        /// Returns (true, user id) after storing the new token, or (false, empty string) for any
        /// non-success status without reading the body. A body that parses to null throws. Unlike
        /// LoginAsync, it neither sets the bearer header nor records roles.
        /// </summary>
        public async Task<(bool, string)> CreateUserAsync(RegisterModel registerRequest)
        {
            var content = new StringContent(JsonConvert.SerializeObject(registerRequest), Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("Account/Register", content);
            if (response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                var registerResponse = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                if (registerResponse == null)
                {
                    throw new Exception("Registration failed. Response could not be parsed.");
                }
                var token = new Token()
                {
                    AccessToken = registerResponse.AccessToken,
                    AccessTokenExpiration = DateTime.UtcNow.AddMinutes(accessTokenExpirationMinutes),
                    RefreshToken = registerResponse.RefreshToken,
                    RefreshTokenExpiration = DateTime.UtcNow.AddDays(refreshTokenExpirationDays),
                    UserId = registerResponse.UserId
                };
                await _sqliteNodeDatabaseService.StoreToken(token);
                return (true, registerResponse.UserId);
            }

            return (false, "");
        }

        /// <summary>
        /// Returns (true, user id) on success and (false, empty string) on 401, so bad credentials
        /// come back as a normal result. Every other non-success status is logged with its full URL
        /// and then thrown.
        /// </summary>
        public async Task<(bool, string)> LoginAsync(LoginModel loginRequest)
        {
            var content = new StringContent(JsonConvert.SerializeObject(loginRequest), Encoding.UTF8, "application/json");

            var response = await _httpClient.PostAsync("Account/Login", content);
            if (response.IsSuccessStatusCode)
            {
                var responseBody = await response.Content.ReadAsStringAsync();
                var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                if (loginResponse == null)
                {
                    throw new Exception("Login failed. Response could not be parsed.");
                }
                var token = new Token()
                {
                    AccessToken = loginResponse.AccessToken,
                    AccessTokenExpiration = DateTime.UtcNow.AddMinutes(accessTokenExpirationMinutes),
                    RefreshToken = loginResponse.RefreshToken,
                    RefreshTokenExpiration = DateTime.UtcNow.AddDays(refreshTokenExpirationDays),
                    UserId = loginResponse.UserId
                };
                await _sqliteNodeDatabaseService.StoreToken(token);
                // Sets the default Authorization header on this service's HttpClient, so later
                // requests through that client carry the new access token.
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginResponse.AccessToken);
                userRoles = loginResponse.Roles;
                _logger.Log($"Roles: {string.Join(", ", loginResponse.Roles)}", _loggerPrefix);

                return (true, loginResponse.UserId);
            }
            else if(response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                return (false, "");
            }
            else
            {
                if (!response.IsSuccessStatusCode)
                {
                    _logger.LogWarning($"Login failed. Response status code: {response.StatusCode} at {_httpClient.BaseAddress}Account/Login", _loggerPrefix);
                    throw new Exception($"Login failed. Response status code: {response.StatusCode}");
                }
                throw new Exception("Login failed");
            }
        }

        /// <summary>
        /// Posts the stored user id and refresh token and returns true only when the server answers
        /// with success and the reply parses. A missing token, a missing field, a non-success
        /// status or any exception gives false, and only the exceptions are logged.
        /// </summary>
        public async Task<bool> RefreshTokenAsync()
        {
            try
            {
                var token = await _sqliteNodeDatabaseService.GetToken();
                var refreshToken = token?.RefreshToken;
                var userId = token?.UserId;

                if (string.IsNullOrEmpty(refreshToken) || string.IsNullOrEmpty(userId))
                {
                    return false;
                }
                // The anonymous object serializes to a JSON body with UserId and RefreshToken
                // properties.
                var refreshRequest = new { UserId = userId, RefreshToken = refreshToken };
                var content = new StringContent(JsonConvert.SerializeObject(refreshRequest), Encoding.UTF8, "application/json");

                var response = await _httpClient.PostAsync("Account/RefreshToken", content);
                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(responseBody);
                    if (loginResponse == null)
                    {
                        throw new Exception("Token refresh failed. Response could not be parsed.");
                    }
                    // The new token takes its UserId from the reply, not from the stored token. It
                    // replaces the stored token with fresh local expiry times.
                    var newToken = new Token()
                    {
                        AccessToken = loginResponse.AccessToken,
                        AccessTokenExpiration = DateTime.UtcNow.AddMinutes(accessTokenExpirationMinutes),
                        RefreshToken = loginResponse.RefreshToken,
                        RefreshTokenExpiration = DateTime.UtcNow.AddDays(refreshTokenExpirationDays),
                        UserId = loginResponse.UserId
                    };
                    await _sqliteNodeDatabaseService.StoreToken(newToken);
                    _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", loginResponse.AccessToken);
                    _logger.Log($"Token refreshed", _loggerPrefix);
                    _logger.Log($"Roles: {string.Join(", ", loginResponse.Roles)}", _loggerPrefix);

                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to refresh token: {ex.Message}", _loggerPrefix);
            }
            return false;
        }

        /// <summary>
        /// Returns null unless a stored token has a non-empty access token, refresh token and user
        /// id. The roles come from memory, not from the store.
        /// </summary>
        public async Task<LoginResponse?> GetLoginInfo()
        {
            Token? token = await _sqliteNodeDatabaseService.GetToken();
            if (token == null || string.IsNullOrEmpty(token.AccessToken) || string.IsNullOrEmpty(token.RefreshToken) || string.IsNullOrEmpty(token.UserId))
            {
                return null;
            }
            return new LoginResponse
            {
                AccessToken = token.AccessToken,
                RefreshToken = token.RefreshToken,
                Roles = userRoles,
                UserId = token.UserId
            };
        }
    }
}
