/*
 * A SIP gateway's id, name and optional transport, for short listings.
 */
namespace CallCenter.Shared.DTOs;

public class SipGatewaySummaryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Transport { get; set; }
}
