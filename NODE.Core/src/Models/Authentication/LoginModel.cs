/*
 * Carries the email and password pair submitted to sign in.
 */
namespace NODE.Core.Models.Authentication;

public class LoginModel
{
    public string Email { get; set; }
    public string Password { get; set; }
}
