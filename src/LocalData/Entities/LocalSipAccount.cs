namespace CallCenter.Windows.LocalData.Entities;

/// <summary>A gateway saved by SipAccountForm while the server could not take it.</summary>
public class LocalSipAccount
{
    public int Id { get; set; }
    public Guid Uid { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Domain { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string Transport { get; set; } = "UDP";
    public string? WsUri { get; set; }
    public bool UseSrtp { get; set; }
    public string? StunServer { get; set; }
    public string? TurnServer { get; set; }
    public string? TurnUsername { get; set; }
    public string? TurnPassword { get; set; }
    public string? PreferredCodecs { get; set; }
    public int JitterBufferMinMs { get; set; }
    public int JitterBufferMaxMs { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public bool IsSyncedToBackend { get; set; }
    public int? BackendSipAccountId { get; set; }
    /// <summary>The lines of a new gateway, as a JSON list of SipLineCreateDto; null for an update.</summary>
    public string? Lines { get; set; }
    public DateTime CreatedAt { get; set; }
}
