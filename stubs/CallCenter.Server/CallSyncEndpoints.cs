// Stand-in back end: the agent app creates its calls here and reports answer, miss, end and notes,
// all kept in the shared call store; it also uploads their recordings to the customer's targets,
// kept as files under the stand-in's data folder.
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;

namespace CallCenter.Server;

public static class CallSyncEndpoints
{
    public static void MapCallSyncEndpoints(this WebApplication app)
    {
        app.MapPost("/api/calls", (CallCreateRequest request, HttpContext context, StubState state) =>
        {
            if (string.IsNullOrWhiteSpace(request.CalleeNumber))
                return Results.BadRequest();
            var user = context.User();
            lock (state.Lock)
            {
                var call = new StubCall
                {
                    Id = state.NextId(state.Calls, c => c.Id),
                    CustomerId = user.CustomerId,
                    AgentUserId = user.Id,
                    CallerNumber = request.CallerNumber,
                    CalleeNumber = request.CalleeNumber,
                    DirectionId = CallDirections.Outbound.Id,
                    StatusId = CallStatuses.Ringing.Id,
                    StartedAt = request.StartedAt
                };
                state.Calls.Add(call);
                return Results.Ok(call.Id);
            }
        });

        app.MapPost("/api/calls/{id:int}/answer", (int id, CallEventRequest request, HttpContext context, StubState state) =>
            Change(context, state, id, call =>
            {
                call.AnsweredAt = request.At;
                call.StatusId = CallStatuses.InProgress.Id;
            }));

        app.MapPost("/api/calls/{id:int}/miss", (int id, CallEventRequest request, HttpContext context, StubState state) =>
            Change(context, state, id, call =>
            {
                call.EndedAt = request.At;
                call.StatusId = CallStatuses.Missed.Id;
                call.DurationSeconds = 0;
            }));

        // Duration runs from answer to end; a call that was never answered ends as failed.
        app.MapPost("/api/calls/{id:int}/end", (int id, CallEventRequest request, HttpContext context, StubState state) =>
            Change(context, state, id, call =>
            {
                call.EndedAt = request.At;
                call.StatusId = call.AnsweredAt is null ? CallStatuses.Failed.Id : CallStatuses.Completed.Id;
                call.DurationSeconds = call.AnsweredAt is { } answeredAt ? (int)(request.At - answeredAt).TotalSeconds : 0;
            }));

        app.MapPut("/api/calls/{id:int}/notes", (int id, CallNotesRequest request, HttpContext context, StubState state) =>
            Change(context, state, id, call => call.Notes = request.Notes));

        app.MapGet("/api/recordings/upload-targets", (HttpContext context, StubState state) =>
        {
            var targets = TargetsOf(context, state);
            var storage = targets?.UploadToCustomerStorage == true && targets.CustomerStorageFolder is not null;
            return Results.Ok(new RecordingUploadTargetsDto
            {
                AutoRecordCalls = targets?.AutoRecordCalls ?? false,
                UploadToPlatform = targets?.UploadToPlatform ?? false,
                UploadToCustomerStorage = storage,
                CustomerStorageUrl = storage ? "api/storage/" + targets!.CustomerStorageFolder : null
            });
        });

        app.MapPost("/api/calls/{id:int}/recording", async (int id, HttpContext context, StubState state,
            IConfiguration configuration, IWebHostEnvironment environment) =>
        {
            var user = context.User();
            lock (state.Lock)
                if (!state.Calls.Any(c => c.Id == id && c.CustomerId == user.CustomerId))
                    return Results.NotFound();
            var folder = Path.Combine(StubState.DataFolder(configuration, environment), "recordings", user.CustomerId.ToString());
            return await StoreAsync(context, folder, id + "-");
        });

        app.MapPost("/api/storage/{folder}", async (string folder, HttpContext context, StubState state,
            IConfiguration configuration, IWebHostEnvironment environment) =>
        {
            if (TargetsOf(context, state)?.CustomerStorageFolder != folder)
                return Results.NotFound();
            return await StoreAsync(context, Path.Combine(StubState.DataFolder(configuration, environment), "storage", folder), "");
        });
    }

    private static IResult Change(HttpContext context, StubState state, int id, Action<StubCall> change)
    {
        var user = context.User();
        lock (state.Lock)
        {
            var call = state.Calls.FirstOrDefault(c => c.Id == id && c.CustomerId == user.CustomerId);
            if (call is null) return Results.NotFound();
            change(call);
            return Results.Ok();
        }
    }

    private static StubRecordingTargets? TargetsOf(HttpContext context, StubState state)
    {
        var user = context.User();
        lock (state.Lock)
            return state.RecordingTargets.FirstOrDefault(t => t.CustomerId == user.CustomerId);
    }

    /// <summary>Keeps the multipart part "file" in the folder; an empty or missing file is refused.</summary>
    private static async Task<IResult> StoreAsync(HttpContext context, string folder, string prefix)
    {
        if (!context.Request.HasFormContentType)
            return Results.BadRequest();
        var file = (await context.Request.ReadFormAsync()).Files["file"];
        if (file is null || file.Length == 0)
            return Results.BadRequest();

        Directory.CreateDirectory(folder);
        await using var target = File.Create(Path.Combine(folder, prefix + Path.GetFileName(file.FileName)));
        await file.CopyToAsync(target);
        return Results.Ok();
    }
}
