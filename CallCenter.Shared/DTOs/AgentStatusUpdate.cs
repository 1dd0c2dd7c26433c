namespace CallCenter.Shared.DTOs;

/// <summary>Hub payload of an agent's status change.</summary>
public class AgentStatusUpdate
{
    public int UserId { get; set; }
    public int StatusId { get; set; }
}
