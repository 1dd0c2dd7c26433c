/*
 * Defines the fixed agent statuses as records of id, system name, icon class and CSS class. All
 * lists the six of them, Selectable the three an agent can pick, and GetById returns the match or
 * null.
 */
namespace CallCenter.Shared.Enums;

public record AgentStatus(int Id, string SystemName, string Icon, string CssClass);

/// <summary>Agent statuses. 1 is where an agent starts before the hub connects.</summary>
public static class AgentStatuses
{
    public static readonly AgentStatus Offline = new(1, "Offline", "bi-circle", "offline");
    public static readonly AgentStatus Available = new(2, "Available", "bi-circle-fill", "available");
    public static readonly AgentStatus OnBreak = new(3, "OnBreak", "bi-cup-hot-fill", "onbreak");
    public static readonly AgentStatus InCall = new(4, "InCall", "bi-telephone-fill", "incall");
    public static readonly AgentStatus Busy = new(5, "Busy", "bi-dash-circle-fill", "busy");
    public static readonly AgentStatus AfterCallWork = new(6, "AfterCallWork", "bi-pencil-fill", "aftercall");

    public static readonly IReadOnlyList<AgentStatus> All = [Offline, Available, OnBreak, InCall, Busy, AfterCallWork];

    /// <summary>The statuses an agent may pick by hand.</summary>
    public static readonly IReadOnlyList<AgentStatus> Selectable = [Available, Busy, OnBreak];

    /// <summary>
    /// Linear search over All; GetById(4) returns InCall and GetById(0) returns null.
    /// </summary>
    public static AgentStatus? GetById(int id) => All.FirstOrDefault(s => s.Id == id);
}
