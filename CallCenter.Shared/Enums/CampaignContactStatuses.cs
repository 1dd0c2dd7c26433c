/*
 * Defines five campaign contact statuses as id, display description and CSS class. FinishedIds
 * holds ids 3, 4 and 5 as closing a contact, so only Waiting (1) and Calling (2) leave it open.
 */
namespace CallCenter.Shared.Enums;

public record CampaignContactStatus(int Id, string Description, string CssClass);

public static class CampaignContactStatuses
{
    public static readonly CampaignContactStatus Waiting = new(1, "Bekliyor", "bg-secondary");
    public static readonly CampaignContactStatus Calling = new(2, "Araniyor", "bg-info");
    public static readonly CampaignContactStatus Reached = new(3, "Ulasildi", "bg-success");
    public static readonly CampaignContactStatus NotReached = new(4, "Ulasilamadi", "bg-warning text-dark");
    public static readonly CampaignContactStatus NotInterested = new(5, "Ilgilenmiyor", "bg-danger");

    public static readonly IReadOnlyList<CampaignContactStatus> All = [Waiting, Calling, Reached, NotReached, NotInterested];

    /// <summary>Statuses that close a campaign contact.</summary>
    public static readonly IReadOnlyList<int> FinishedIds = [Reached.Id, NotReached.Id, NotInterested.Id];

    /// <summary>
    /// Returns null for an id not in All, such as 0 or 6.
    /// </summary>
    public static CampaignContactStatus? GetById(int id) => All.FirstOrDefault(s => s.Id == id);
}
