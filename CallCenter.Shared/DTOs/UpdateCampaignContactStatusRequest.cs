/*
 * Sets a campaign contact's status id, with optional result notes.
 */
namespace CallCenter.Shared.DTOs;

public class UpdateCampaignContactStatusRequest
{
    public int StatusId { get; set; }
    public string? ResultNotes { get; set; }
}
