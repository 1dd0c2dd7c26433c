// Stand-in back end: what the agent app reads from the call store (active and queued calls,
// history, today's figures, callbacks), and /stub/... routes that bring in a queue call or a
// missed call and end a call, as a real call center would.
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Shared.Helpers;
using Microsoft.AspNetCore.SignalR;

namespace CallCenter.Server;

/// <summary>A caller waiting in a queue: rings the named agent, or waits unassigned in the customer's queue.</summary>
public record QueueCallRequest(string CallerNumber, string? QueueName, string? UserName, int CustomerId);

/// <summary>A missed inbound call that waits for a callback.</summary>
public record MissedCallRequest(string CallerNumber, int CustomerId, string? Note);

public static class CallEndpoints
{
    private const int CallbackPending = 1;
    private const int CallbackCalling = 2;
    private const int CallbackCompleted = 3;

    public static void MapCallEndpoints(this WebApplication app)
    {
        app.MapGet("/api/calls/active", (HttpContext context, StubState state) => CustomerCalls(state, context,
            c => c.StatusId == CallStatuses.Ringing.Id || c.StatusId == CallStatuses.InProgress.Id || c.StatusId == CallStatuses.OnHold.Id));
        app.MapGet("/api/calls/queued", (HttpContext context, StubState state) =>
            CustomerCalls(state, context, c => c.StatusId == CallStatuses.Queued.Id));

        app.MapGet("/api/calls/history", (HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
                return state.Calls.Where(c => c.AgentUserId == user.Id && CallStatuses.FinishedStatuses.Any(s => s.Id == c.StatusId))
                    .OrderByDescending(c => c.StartedAt)
                    .Select(c => new CallHistoryItemDto
                    {
                        Id = c.Id, CallerNumber = c.CallerNumber ?? "", CalleeNumber = c.CalleeNumber ?? "",
                        DirectionId = c.DirectionId, StatusId = c.StatusId, StartedAt = c.StartedAt,
                        DurationSeconds = c.DurationSeconds, QueueName = c.QueueName
                    }).ToList();
        });

        app.MapGet("/api/calls/my-stats", (HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
            {
                var mine = state.Calls.Where(c => c.AgentUserId == user.Id).OrderByDescending(c => c.StartedAt).ToList();
                var today = mine.Where(c => c.StartedAt.ToLocalTime().Date == DateTime.Today).ToList();
                var answered = today.Count(c => c.AnsweredAt is not null);
                var duration = today.Sum(c => c.DurationSeconds);
                return new MyStatsResponse
                {
                    TodayTotalCalls = today.Count,
                    TodayTotalDurationSeconds = duration,
                    TodayAnsweredCalls = answered,
                    TodayMissedCalls = today.Count(c => c.StatusId == CallStatuses.Missed.Id),
                    TodayOutboundCalls = today.Count(c => c.DirectionId == CallDirections.Outbound.Id),
                    TodayInboundCalls = today.Count(c => c.DirectionId == CallDirections.Inbound.Id),
                    TodayAvgDurationSeconds = answered == 0 ? 0 : duration / answered,
                    RecentCalls = mine.Take(10).Select(c => new RecentCallDto
                    {
                        Id = c.Id, DirectionId = c.DirectionId, StatusId = c.StatusId,
                        StatusName = CallStatuses.GetById(c.StatusId)?.SystemName ?? "",
                        CallerNumber = c.CallerNumber, CalleeNumber = c.CalleeNumber,
                        DurationSeconds = c.DurationSeconds, StartedAt = c.StartedAt
                    }).ToList()
                };
            }
        });

        app.MapGet("/api/calls/pending-callbacks", (HttpContext context, StubState state) =>
        {
            var customerId = context.User().CustomerId;
            lock (state.Lock)
                return state.Calls.Where(c => c.CustomerId == customerId && c.CallbackStatusId is CallbackPending or CallbackCalling)
                    .OrderBy(c => c.StartedAt).Select(ToCallback).ToList();
        });

        app.MapPost("/api/calls/{id:int}/start-callback", async (int id, HttpContext context, StubState state, IHubContext<CallCenterHub> hub) =>
        {
            var user = context.User();
            PendingCallbackDto callback;
            lock (state.Lock)
            {
                var call = state.Calls.FirstOrDefault(c => c.Id == id && c.CustomerId == user.CustomerId && c.CallbackStatusId != 0);
                if (call is null) return Results.NotFound();
                if (call.CallbackStatusId != CallbackPending)
                    return Results.Text("Bu geri arama baska bir temsilci tarafindan alinmis.", statusCode: StatusCodes.Status409Conflict);
                call.CallbackStatusId = CallbackCalling;
                call.CallbackAgentUserId = user.Id;
                callback = ToCallback(call);
            }
            await hub.Clients.SendToCustomerAsync(state, user.CustomerId, "CallbackTaskStarted", callback);
            return Results.Ok();
        });

        app.MapPost("/api/calls/{id:int}/revert-callback", async (int id, HttpContext context, StubState state, IHubContext<CallCenterHub> hub) =>
        {
            var user = context.User();
            PendingCallbackDto callback;
            lock (state.Lock)
            {
                var call = state.Calls.FirstOrDefault(c => c.Id == id && c.CallbackStatusId == CallbackCalling && c.CallbackAgentUserId == user.Id);
                if (call is null) return Results.NotFound();
                call.CallbackStatusId = CallbackPending;
                call.CallbackAgentUserId = null;
                callback = ToCallback(call);
            }
            await hub.Clients.SendToCustomerAsync(state, user.CustomerId, "CallbackTaskReverted", callback);
            return Results.Ok();
        });

        app.MapPost("/stub/queue-call", async (QueueCallRequest request, StubState state, IHubContext<CallCenterHub> hub, SipServer sip) =>
        {
            StubUser? agent = null;
            CallNotification notification;
            lock (state.Lock)
            {
                if (request.UserName is not null)
                {
                    agent = state.Users.FirstOrDefault(u => string.Equals(u.UserName, request.UserName, StringComparison.OrdinalIgnoreCase));
                    if (agent is null) return Results.NotFound();
                }
                var call = new StubCall
                {
                    Id = state.NextId(state.Calls, c => c.Id),
                    CustomerId = agent?.CustomerId ?? request.CustomerId,
                    AgentUserId = agent?.Id,
                    CallerNumber = request.CallerNumber,
                    CalleeNumber = state.SipLines.FirstOrDefault(l => agent is not null && l.AssignedUserId == agent.Id)?.Username,
                    DirectionId = CallDirections.Inbound.Id,
                    StatusId = agent is null ? CallStatuses.Queued.Id : CallStatuses.Ringing.Id,
                    QueueName = request.QueueName,
                    StartedAt = DateTime.UtcNow
                };
                state.Calls.Add(call);
                notification = ToNotification(state, call);
            }
            if (agent is not null)
            {
                await hub.Clients.SendToUserAsync(state, agent.Id, "IncomingCall", notification);
                // The call also rings the agent's registered line, so answering it is a SIP answer.
                var sipCall = await sip.RingUserAsync(agent.Id, request.CallerNumber);
                lock (state.Lock) state.Calls.Single(c => c.Id == notification.CallId).SipCallId = sipCall?.Id;
            }
            return Results.Ok(notification);
        });

        app.MapPost("/stub/missed-call", async (MissedCallRequest request, StubState state, IHubContext<CallCenterHub> hub) =>
        {
            PendingCallbackDto callback;
            lock (state.Lock)
            {
                var now = DateTime.UtcNow;
                var call = new StubCall
                {
                    Id = state.NextId(state.Calls, c => c.Id),
                    CustomerId = request.CustomerId,
                    CallerNumber = request.CallerNumber,
                    DirectionId = CallDirections.Inbound.Id,
                    StatusId = CallStatuses.Missed.Id,
                    StartedAt = now,
                    EndedAt = now,
                    CallbackStatusId = CallbackPending,
                    CallbackNote = request.Note
                };
                state.Calls.Add(call);
                callback = ToCallback(call);
            }
            await hub.Clients.SendToCustomerAsync(state, request.CustomerId, "NewCallbackTask", callback);
            return Results.Ok(callback);
        });

        app.MapPost("/stub/calls/{id:int}/end", async (int id, StubState state, IHubContext<CallCenterHub> hub, SipServer sip) =>
        {
            StubSipCall? sipCall;
            lock (state.Lock)
                sipCall = state.SipCalls.FirstOrDefault(s => s.Id == state.Calls.FirstOrDefault(c => c.Id == id)?.SipCallId);
            if (!await hub.Clients.EndCallAsync(state, id, null)) return Results.NotFound();
            if (sipCall is not null) await sip.HangUpAsync(sipCall);
            return Results.Ok();
        });
    }

    /// <summary>
    /// Ends a stored call that is not over (of the customer, when one is given) and sends CallEnded
    /// to its agent. A call nobody answered ends missed.
    /// </summary>
    public static async Task<bool> EndCallAsync(this IHubClients<IClientProxy> clients, StubState state, int callId, int? customerId)
    {
        int? agentId;
        lock (state.Lock)
        {
            var call = state.Calls.FirstOrDefault(c => c.Id == callId && (customerId is null || c.CustomerId == customerId)
                && CallStatuses.FinishedStatuses.All(s => s.Id != c.StatusId));
            if (call is null) return false;
            call.EndedAt = DateTime.UtcNow;
            call.StatusId = call.AnsweredAt is null ? CallStatuses.Missed.Id : CallStatuses.Completed.Id;
            call.DurationSeconds = call.AnsweredAt is { } answered ? (int)(call.EndedAt.Value - answered).TotalSeconds : 0;
            agentId = call.AgentUserId;
        }
        if (agentId is not null)
            await clients.SendToUserAsync(state, agentId.Value, "CallEnded", callId);
        return true;
    }

    /// <summary>
    /// Completes the callbacks the agent has claimed and since reached: the store holds an answered
    /// outbound call of the agent to the caller's number, started after the missed call.
    /// </summary>
    public static async Task CompleteReachedCallbacksAsync(this IHubClients<IClientProxy> clients, StubState state, StubUser agent)
    {
        List<PendingCallbackDto> completed;
        lock (state.Lock)
        {
            var reached = state.Calls.Where(c => c.CallbackStatusId == CallbackCalling && c.CallbackAgentUserId == agent.Id
                && state.Calls.Any(o => o.AgentUserId == agent.Id && o.DirectionId == CallDirections.Outbound.Id
                    && o.AnsweredAt is not null && o.StartedAt > c.StartedAt
                    && PhoneHelper.Sanitize(o.CalleeNumber).EndsWith(PhoneHelper.Sanitize(c.CallerNumber)))).ToList();
            foreach (var call in reached) call.CallbackStatusId = CallbackCompleted;
            completed = reached.Select(ToCallback).ToList();
        }
        foreach (var callback in completed)
            await clients.SendToCustomerAsync(state, agent.CustomerId, "CallbackTaskCompleted", callback);
    }

    private static List<CallNotification> CustomerCalls(StubState state, HttpContext context, Func<StubCall, bool> which)
    {
        var customerId = context.User().CustomerId;
        lock (state.Lock)
            return state.Calls.Where(c => c.CustomerId == customerId && which(c)).Select(c => ToNotification(state, c)).ToList();
    }

    /// <summary>The call as the hub and the app see it, with the caller's contact when the number is known. Under Lock.</summary>
    private static CallNotification ToNotification(StubState state, StubCall call)
    {
        var contact = state.Contacts.FirstOrDefault(c => c.CustomerId == call.CustomerId
            && PhoneHelper.Sanitize(c.PhoneNumber) == PhoneHelper.Sanitize(call.CallerNumber));
        return new CallNotification
        {
            CallId = call.Id, CallerNumber = call.CallerNumber, CalleeNumber = call.CalleeNumber,
            StatusId = call.StatusId, DirectionId = call.DirectionId, QueueName = call.QueueName,
            CrmContactName = contact?.FullName, CrmContactCompany = contact?.Company
        };
    }

    private static PendingCallbackDto ToCallback(StubCall call) => new()
    {
        Id = call.Id, CallbackStatusId = call.CallbackStatusId, StartedAt = call.StartedAt,
        CallerNumber = call.CallerNumber ?? "", CallbackNote = call.CallbackNote
    };
}
