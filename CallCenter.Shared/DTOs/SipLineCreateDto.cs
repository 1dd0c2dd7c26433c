/*
 * One line to create on a gateway: channel number, credentials, optional description.
 */
namespace CallCenter.Shared.DTOs;

public class SipLineCreateDto
{
    public int ChannelNumber { get; set; }
    public string Username { get; set; } = string.Empty;
    public string Password { get; set; } = string.Empty;
    public string? Description { get; set; }
}
