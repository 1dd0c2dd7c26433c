namespace CallCenter.Shared.DTOs;

/// <summary>When a call was answered, missed or ended, as the agent's app saw it.</summary>
public class CallEventRequest
{
    public DateTime At { get; set; }
}
