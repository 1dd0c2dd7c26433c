// Stand-in back end: the SignalR hub at /hubs/callcenter. Agents connect with their sign-in token
// (StubAuthMiddleware); it keeps each agent's status and last gateway health, and the helpers
// below send its server-to-client messages to one user or to a customer's users.
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using Microsoft.AspNetCore.SignalR;

namespace CallCenter.Server;

public class CallCenterHub : Hub
{
    private readonly StubState _state;

    public CallCenterHub(StubState state) => _state = state;

    private StubUser Agent => Context.GetHttpContext()!.User();

    /// <summary>A connected agent is available, as the app shows it.</summary>
    public override Task OnConnectedAsync()
    {
        _state.AddHubConnection(Context, Agent);
        return SetStatusAsync(Agent, AgentStatuses.Available.Id);
    }

    /// <summary>An agent whose last connection is gone is offline.</summary>
    public override Task OnDisconnectedAsync(Exception? exception) =>
        _state.RemoveHubConnection(Context.ConnectionId) is { } agent
            ? SetStatusAsync(agent, AgentStatuses.Offline.Id)
            : Task.CompletedTask;

    public async Task UpdateStatus(int statusId)
    {
        if (AgentStatuses.GetById(statusId) is null) throw new HubException("Bilinmeyen durum.");
        // After-call work follows every ended call: a callback the agent has now reached is done.
        if (statusId == AgentStatuses.AfterCallWork.Id)
            await Clients.CompleteReachedCallbacksAsync(_state, Agent);
        await SetStatusAsync(Agent, statusId);
    }

    public Task NotifyCallEnded(int callId) => Clients.EndCallAsync(_state, callId, Agent.CustomerId);

    public void UpdateGatewayHealth(GatewayHealthUpdate update)
    {
        lock (_state.Lock) _state.GatewayHealth[Agent.Id] = update;
    }

    private Task SetStatusAsync(StubUser agent, int statusId)
    {
        lock (_state.Lock) _state.AgentStatusIds[agent.Id] = statusId;
        return Clients.SendToCustomerAsync(_state, agent.CustomerId, "AgentStatusChanged",
            new AgentStatusUpdate { UserId = agent.Id, StatusId = statusId });
    }
}

public static class HubMessages
{
    public static void MapHubEndpoints(this WebApplication app)
    {
        app.MapHub<CallCenterHub>("/hubs/callcenter");
    }

    /// <summary>Sends a hub message to every live connection of one user.</summary>
    public static Task SendToUserAsync(this IHubClients<IClientProxy> clients, StubState state, int userId,
        string method, params object?[] args) =>
        clients.Clients(state.HubConnectionsOf(u => u.Id == userId)).SendCoreAsync(method, args);

    public static Task SendToCustomerAsync(this IHubClients<IClientProxy> clients, StubState state, int customerId,
        string method, params object?[] args) =>
        clients.Clients(state.HubConnectionsOf(u => u.CustomerId == customerId)).SendCoreAsync(method, args);

    /// <summary>
    /// A second sign-in of a user. While the first session's agent is busy or in a call, it is
    /// refused (the returned message) and that session gets ConcurrentLoginBlocked; otherwise the
    /// first session's tokens are revoked and it gets ForceLogout, and null is returned.
    /// </summary>
    public static async Task<string?> EndEarlierSessionAsync(this IHubContext<CallCenterHub> hub, StubState state, StubUser user)
    {
        int statusId;
        lock (state.Lock) statusId = state.AgentStatusIds.GetValueOrDefault(user.Id);
        if (statusId == AgentStatuses.Busy.Id || statusId == AgentStatuses.InCall.Id)
        {
            await hub.Clients.SendToUserAsync(state, user.Id, "ConcurrentLoginBlocked",
                "Baska bir cihazdan giris denendi; aktif gorusme nedeniyle reddedildi.");
            return "Bu kullanici baska bir cihazda aktif gorusmede. Giris reddedildi.";
        }
        state.RevokeTokensOf(user.Id);
        await hub.Clients.SendToUserAsync(state, user.Id, "ForceLogout");
        return null;
    }
}

public partial class StubState
{
    private readonly Dictionary<string, (StubUser User, HubCallerContext Context)> _hubConnections = new();

    /// <summary>Each agent's status id (AgentStatuses); an agent not in it is offline.</summary>
    public Dictionary<int, int> AgentStatusIds { get; } = new();

    /// <summary>Each agent's last gateway health, as its app reported it.</summary>
    public Dictionary<int, GatewayHealthUpdate> GatewayHealth { get; } = new();

    public void AddHubConnection(HubCallerContext context, StubUser user)
    {
        lock (Lock) _hubConnections[context.ConnectionId] = (user, context);
    }

    /// <summary>Forgets a connection; returns its user when that was the user's last one.</summary>
    public StubUser? RemoveHubConnection(string connectionId)
    {
        lock (Lock)
        {
            if (!_hubConnections.Remove(connectionId, out var gone)) return null;
            return _hubConnections.Values.Any(c => c.User.Id == gone.User.Id) ? null : gone.User;
        }
    }

    public List<string> HubConnectionsOf(Func<StubUser, bool> who)
    {
        lock (Lock) return _hubConnections.Where(c => who(c.Value.User)).Select(c => c.Key).ToList();
    }

    /// <summary>
    /// Cuts every hub connection, as a server going down does (/stub/offline). The transport is cut
    /// rather than the hub connection closed, so clients reconnect.
    /// </summary>
    public void AbortHubConnections()
    {
        List<HubCallerContext> contexts;
        lock (Lock) contexts = _hubConnections.Values.Select(c => c.Context).ToList();
        foreach (var context in contexts) context.GetHttpContext()?.Abort();
    }
}
