namespace CallCenter.Shared.DTOs;

/// <summary>Everything the client needs to register one SIP line of a gateway.</summary>
public class SipConnectionInfoDto
{
    public int SipAccountId { get; set; }
    public int SipLineId { get; set; }
    public int ChannelNumber { get; set; }
    public string AuthUsername { get; set; } = string.Empty;
    public string? Password { get; set; }
    public string? SipUri { get; set; }
    public string Server { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    public string? Domain { get; set; }
    public string Transport { get; set; } = "UDP";

    /// <summary>The gateway's WebSocket URI for WSS; empty means wss://Server:8089/ws.</summary>
    public string? WsUri { get; set; }
    public int ExpirySeconds { get; set; } = 300;
    public string? DisplayName { get; set; }
    public string? GatewayName { get; set; }
    public string? OutboundDialPrefix { get; set; }
    public bool UseChannelRoutingPrefix { get; set; }
    public string? VoicemailNumber { get; set; }
}
