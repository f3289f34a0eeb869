using NODE.Core.Models.Authentication;

namespace NODE.Infrastructure.Services;

/// <summary>
/// Service for managing authentication with cloud services.
/// </summary>
public interface IWebAuthenticationService
{
    /// <summary>
    /// Attempts to log in a user with the specified login model.
    /// </summary>
    /// <param name="loginRequest">The login model containing username and password</param>
    /// <returns>True if login successful, false otherwise</returns>
    Task<(bool Success, string message)> LoginAsync(LoginModel loginRequest);

    /// <summary>
    /// Refreshes the access token using the stored refresh token.
    /// </summary>
    /// <returns>True if refresh successful, false otherwise</returns>
    Task<bool> RefreshTokenAsync();

    /// <summary>
    /// Creates a new user from the given registration model.
    /// </summary>
    Task<(bool Success, string message)> CreateUserAsync(RegisterModel registerRequest);

    /// <summary>
    /// Gets the login info and current status.
    /// </summary>
    /// <returns>The login info if user is logged in; otherwise, null</returns>
    Task<LoginResponse> GetLoginInfo();
}
