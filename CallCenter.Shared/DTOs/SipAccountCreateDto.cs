/*
 * Adds the owning customer id and optional initial lines to the update fields.
 */
namespace CallCenter.Shared.DTOs;

public class SipAccountCreateDto : SipAccountUpdateDto
{
    public int CustomerId { get; set; }
    public List<SipLineCreateDto>? Lines { get; set; }
}
