/*
 * A SIP gateway as listed: server, port, domain, transport, WebSocket URI, SRTP, STUN and TURN
 * servers, codecs, jitter buffer bounds, line counts and default and active flags. Unlike
 * SipAccountUpdateDto it carries no TURN username or password.
 */
namespace CallCenter.Shared.DTOs;

public class SipAccountListDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; }
    public string? Domain { get; set; }
    public int LineCount { get; set; }
    public int ActiveLineCount { get; set; }
    public string? Transport { get; set; }
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public string? WsUri { get; set; }
    public bool UseSrtp { get; set; }
    public string? StunServer { get; set; }
    public string? TurnServer { get; set; }
    public string? PreferredCodecs { get; set; }
    public int JitterBufferMinMs { get; set; }
    public int JitterBufferMaxMs { get; set; }
}
