/*
 * Describes one call: its id, both numbers, status and direction ids, queue name, and an optional
 * CRM contact name and company.
 */
namespace CallCenter.Shared.DTOs;

public class CallNotification
{
    public int CallId { get; set; }
    public string? CallerNumber { get; set; }
    public string? CalleeNumber { get; set; }
    public int StatusId { get; set; }
    public int DirectionId { get; set; }
    public string? QueueName { get; set; }
    public string? CrmContactName { get; set; }
    public string? CrmContactCompany { get; set; }
}
