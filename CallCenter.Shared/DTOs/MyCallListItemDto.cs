/*
 * One campaign contact to call: its id, status id, campaign name, optional CRM contact name and
 * phone number.
 */
namespace CallCenter.Shared.DTOs;

public class MyCallListItemDto
{
    public int CampaignContactId { get; set; }
    public int StatusId { get; set; }
    public string CampaignName { get; set; } = string.Empty;
    public string? CrmContactName { get; set; }
    public string PhoneNumber { get; set; } = string.Empty;
}
