/*
 * Editable settings of a SIP gateway; SipAccountCreateDto inherits them and adds the customer and
 * lines. Transport defaults to "UDP" and IsActive to true, so a freshly built instance describes
 * an active UDP gateway.
 */
namespace CallCenter.Shared.DTOs;

public class SipAccountUpdateDto
{
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Domain { get; set; }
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
    public bool IsActive { get; set; } = true;
}
