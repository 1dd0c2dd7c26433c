/*
 * One recent call: direction and status ids, the status name, both numbers (either may be null),
 * duration in seconds and start time.
 */
namespace CallCenter.Shared.DTOs;

public class RecentCallDto
{
    public int Id { get; set; }
    public int DirectionId { get; set; }
    public int StatusId { get; set; }
    public string StatusName { get; set; } = string.Empty;
    public string? CallerNumber { get; set; }
    public string? CalleeNumber { get; set; }
    public int DurationSeconds { get; set; }
    public DateTime StartedAt { get; set; }
}
