/*
 * Returns the issued access and refresh tokens with the user's id and role names.
 */
namespace NODE.Core.Models.Authentication;

public class LoginResponse
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public List<string> Roles { get; set; }
    public string UserId { get; set; }
}
