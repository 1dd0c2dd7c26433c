namespace CallCenter.Shared.DTOs;

/// <summary>Answer of a sign-in: the token and who signed in, or why it was refused.</summary>
public class LoginResponse
{
    public bool Success { get; set; }
    public string? Token { get; set; }
    public string? FullName { get; set; }
    public bool MustChangePassword { get; set; }
    public string? ErrorMessage { get; set; }
}
