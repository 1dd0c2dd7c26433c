namespace CallCenter.Shared.DTOs;

/// <summary>An outbound call the agent started; the answer is the server's call id.</summary>
public class CallCreateRequest
{
    public string? CallerNumber { get; set; }
    public string CalleeNumber { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
}
