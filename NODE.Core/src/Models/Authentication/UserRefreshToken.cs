/*
 * Stores one refresh token with its expiry, linked to its owning user by id and by navigation
 * property.
 */
namespace NODE.Core.Models.Authentication;

public class UserRefreshToken
{
    public int Id { get; set; }
    public string UserId { get; set; }
    public ApplicationUser User { get; set; }

    public string Token { get; set; }
    public DateTime ExpiresAt { get; set; }
}
