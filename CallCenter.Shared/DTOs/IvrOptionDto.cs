namespace CallCenter.Shared.DTOs;

/// <summary>One IVR choice: the caller's digit and where it leads.</summary>
public class IvrOptionDto
{
    public string Digit { get; set; } = string.Empty;
    public int? QueueId { get; set; }
    public string? Extension { get; set; }
    public string? HoldMusicPath { get; set; }
}
