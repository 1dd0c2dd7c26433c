/*
 * Carries a user name and password; both default to empty.
 */
namespace CallCenter.Shared.DTOs;

public class LoginRequest
{
    public string UserName { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
}
