/*
 * Names one role to associate with a user id.
 */
namespace NODE.Core.Models.Web.DTO;

public class UserRoleDTO
{
    public string UserId { get; set; }
    public string Role { get; set; }
}
