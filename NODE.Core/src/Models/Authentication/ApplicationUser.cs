/*
 * Extends the ASP.NET Core Identity user with creation and update times, newsletter opt-in,
 * customer type and an optional registered serial.
 */
using Microsoft.AspNetCore.Identity;
using NODE.Core.Enums;

namespace NODE.Core.Models.Authentication;

public class ApplicationUser : IdentityUser
{
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    public bool SubscribeToNewsLetter { get; set; }
    public CustomerType CustomerType { get; set; }
    public string? RegistredGarrotiaSerial { get; set; }
    
}
