/*
 * Holds a CRM contact's id, name, phone number, optional company and email, and a favorite flag.
 */
namespace CallCenter.Shared.DTOs;

public class CrmContactSimpleDto
{
    public int Id { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Email { get; set; }
    public bool IsFavorite { get; set; }
}
