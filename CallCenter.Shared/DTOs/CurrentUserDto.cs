/*
 * Besides the ids and name, CustomerId may be null, and ModuleIds starts as an empty list rather
 * than null.
 */
namespace CallCenter.Shared.DTOs;

/// <summary>The signed-in user's role, customer and modules.</summary>
public class CurrentUserDto
{
    public int UserId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public int CustomerRoleId { get; set; }
    public bool IsAdmin { get; set; }
    public int? CustomerId { get; set; }
    public List<int> ModuleIds { get; set; } = new();
}
