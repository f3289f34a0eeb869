using System.ComponentModel.DataAnnotations;

namespace NODE.Core.Models;

/// <summary>
/// The signed-in user's access and refresh tokens; at most one row is stored.
/// </summary>
public class Token
{
    [Key]
    public int Id { get; set; }

    public string AccessToken { get; set; } = string.Empty;

    public DateTime AccessTokenExpiration { get; set; }

    public string RefreshToken { get; set; } = string.Empty;

    public DateTime RefreshTokenExpiration { get; set; }

    public string UserId { get; set; } = string.Empty;
}
