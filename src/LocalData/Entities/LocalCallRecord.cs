namespace CallCenter.Windows.LocalData.Entities;

/// <summary>A call as the agent made it, kept locally and synced to the server.</summary>
public class LocalCallRecord
{
    public int Id { get; set; }
    public Guid Uid { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? AnsweredAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public string Direction { get; set; } = "Outbound";
    public string? CallerNumber { get; set; }
    public string? CalleeNumber { get; set; }
    public string Status { get; set; } = "Ringing";
    public int DurationSeconds { get; set; }
    public string? AgentName { get; set; }
    public string? Notes { get; set; }
    public string? RecordingPath { get; set; }
    public bool RecordingUploadedToPlatform { get; set; }
    public bool RecordingUploadedToCustomerStorage { get; set; }
    public int? BackendCallId { get; set; }
    /// <summary>True while the server holds everything this record says.</summary>
    public bool IsSyncedToBackend { get; set; }
}
