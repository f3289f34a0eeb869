/*
 * Returns a list of users, each with an id, name and role array, plus a total count.
 */
namespace NODE.Core.Models.Web.DTO;

public class UsersResponseDTO
{
    public List<UserDTO> Users { get; set; }
    public int TotalCount { get; set; }
}

public class UserDTO
{
    public string Id { get; set; }
    public string UserName { get; set; }
    public string[] Roles { get; set; }
}
