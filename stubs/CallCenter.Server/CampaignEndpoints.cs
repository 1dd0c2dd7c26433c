// Stand-in back end: campaign lists. Each campaign contact is assigned to one agent, who works it
// through api/campaigns/my-list.
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;

namespace CallCenter.Server;

public class StubCampaign
{
    public int Id { get; set; }
    public int CustomerId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class StubCampaignContact
{
    public int Id { get; set; }
    public int CampaignId { get; set; }
    public int AssignedUserId { get; set; }
    public string FullName { get; set; } = string.Empty;
    public string PhoneNumber { get; set; } = string.Empty;
    public int StatusId { get; set; } = 1;
    public string? ResultNotes { get; set; }
}

public partial class StubState
{
    public List<StubCampaign> Campaigns { get; set; } = new();
    public List<StubCampaignContact> CampaignContacts { get; set; } = new();
}

public static class CampaignEndpoints
{
    public static void MapCampaignEndpoints(this WebApplication app)
    {
        app.MapGet("/api/campaigns/my-list", (HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
                return state.CampaignContacts.Where(cc => cc.AssignedUserId == user.Id)
                    .Join(state.Campaigns, cc => cc.CampaignId, c => c.Id, (cc, c) => new MyCallListItemDto
                    {
                        CampaignContactId = cc.Id, StatusId = cc.StatusId, CampaignName = c.Name,
                        CrmContactName = cc.FullName, PhoneNumber = cc.PhoneNumber
                    }).ToList();
        });

        app.MapPut("/api/campaigns/my-list/{id:int}", (int id, UpdateCampaignContactStatusRequest request, HttpContext context, StubState state) =>
        {
            if (CampaignContactStatuses.GetById(request.StatusId) is null)
                return Results.BadRequest(new OperationResult { ErrorMessage = "Bilinmeyen durum." });
            var user = context.User();
            lock (state.Lock)
            {
                var row = state.CampaignContacts.FirstOrDefault(cc => cc.Id == id && cc.AssignedUserId == user.Id);
                if (row is null) return Results.NotFound();
                row.StatusId = request.StatusId;
                row.ResultNotes = request.ResultNotes;
            }
            return Results.Ok(new OperationResult { Success = true });
        });
    }
}
