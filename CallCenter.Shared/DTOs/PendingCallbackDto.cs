/*
 * A call awaiting callback: its id, callback status id, start time, caller number and optional
 * note.
 */
namespace CallCenter.Shared.DTOs;

public class PendingCallbackDto
{
    public int Id { get; set; }
    public int CallbackStatusId { get; set; }
    public DateTime StartedAt { get; set; }
    public string CallerNumber { get; set; } = string.Empty;
    public string? CallbackNote { get; set; }
}
