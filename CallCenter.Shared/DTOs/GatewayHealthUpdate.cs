/*
 * Reports whether a SIP gateway is registered, with its name, server, transport and any error.
 */
namespace CallCenter.Shared.DTOs;

public class GatewayHealthUpdate
{
    public bool IsRegistered { get; set; }
    public string? GatewayName { get; set; }
    public string? SipServer { get; set; }
    public string? Transport { get; set; }
    public string? ErrorMessage { get; set; }
}
