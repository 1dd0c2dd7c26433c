/*
 * Defines eight call statuses as id, system name, icon and CSS class records. All holds all eight
 * in id order; FinishedStatuses holds the four that end a call, Transferred among them, so
 * Ringing, InProgress, OnHold and Queued are the ones still running.
 */
namespace CallCenter.Shared.Enums;

public record CallStatus(int Id, string SystemName, string Icon, string CssClass);

public static class CallStatuses
{
    public static readonly CallStatus Ringing = new(1, "Ringing", "bi-bell-fill", "bg-info");
    public static readonly CallStatus InProgress = new(2, "InProgress", "bi-telephone-fill", "bg-primary");
    public static readonly CallStatus OnHold = new(3, "OnHold", "bi-pause-circle-fill", "bg-warning text-dark");
    public static readonly CallStatus Transferred = new(4, "Transferred", "bi-arrow-left-right", "bg-secondary");
    public static readonly CallStatus Queued = new(5, "Queued", "bi-hourglass-split", "bg-info");
    public static readonly CallStatus Completed = new(6, "Completed", "bi-check-circle-fill", "bg-success");
    public static readonly CallStatus Missed = new(7, "Missed", "bi-telephone-x-fill", "bg-warning text-dark");
    public static readonly CallStatus Failed = new(8, "Failed", "bi-x-circle-fill", "bg-danger");

    public static readonly IReadOnlyList<CallStatus> All = [Ringing, InProgress, OnHold, Transferred, Queued, Completed, Missed, Failed];

    /// <summary>Statuses of calls that are over.</summary>
    public static readonly IReadOnlyList<CallStatus> FinishedStatuses = [Completed, Missed, Failed, Transferred];

    /// <summary>
    /// Searches All, so any id outside 1 to 8 yields null; for example 7 gives Missed.
    /// </summary>
    public static CallStatus? GetById(int id) => All.FirstOrDefault(s => s.Id == id);
}
