/*
 * Pairs a user id with the refresh token presented for renewal.
 */
namespace NODE.Core.Models.Authentication;

public class RefreshTokenRequest
{
    public string UserId { get; set; }
    public string RefreshToken { get; set; }
}
