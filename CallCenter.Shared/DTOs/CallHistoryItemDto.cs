namespace CallCenter.Shared.DTOs;

/// <summary>One of the agent's finished calls, as the call history lists it.</summary>
public class CallHistoryItemDto
{
    public int Id { get; set; }
    public string CallerNumber { get; set; } = string.Empty;
    public string CalleeNumber { get; set; } = string.Empty;
    public int DirectionId { get; set; }
    public int StatusId { get; set; }
    public DateTime StartedAt { get; set; }
    public int DurationSeconds { get; set; }
    public string? QueueName { get; set; }
}
