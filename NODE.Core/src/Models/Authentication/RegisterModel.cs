/*
 * Carries sign-up input; required makes every object initializer set Email and Password, while the
 * newsletter flag and customer type can be left at their defaults.
 */
using NODE.Core.Enums;

namespace NODE.Core.Models.Authentication;

public class RegisterModel
{
    public required string Email { get; set; }
    public required string Password { get; set; }    
    public bool SubscribeToNewsLetter { get; set; }
    public CustomerType CustomerType { get; set; }
}
