/*
 * A gateway line as listed: channel, username, description, active flag and any assigned personnel
 * name.
 */
namespace CallCenter.Shared.DTOs;

public class SipLineListDto
{
    public int Id { get; set; }
    public int ChannelNumber { get; set; }
    public string Username { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public string? AssignedPersonnelName { get; set; }
}
