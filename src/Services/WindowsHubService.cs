using System.Net;
using CallCenter.Shared.DTOs;
using Microsoft.AspNetCore.SignalR.Client;

namespace CallCenter.Windows.Services;

/// <summary>
/// The agent's SignalR connection to the call-center hub, signed in with the session's token. It
/// keeps reconnecting while the server is unreachable and stops only when the server refuses the
/// token; hub calls made while disconnected are dropped instead of thrown into the page.
/// </summary>
public class WindowsHubService
{
    public event Action<AgentStatusUpdate>? OnAgentStatusChanged;
    public event Action<HubConnectionState>? OnConnectionStateChanged;
    public event Action<string>? OnConcurrentLoginBlocked;
    public event Func<Task>? OnForceLogout;
    public event Action<CallNotification>? OnIncomingCall;
    public event Action<int>? OnCallEnded;
    public event Action<object>? OnNewCallbackTask;
    public event Action<object>? OnCallbackTaskStarted;
    public event Action<object>? OnCallbackTaskCompleted;
    public event Action<object>? OnCallbackTaskReverted;

    private readonly HttpClient _http;
    private readonly WindowsAuthService _auth;
    private HubConnection? _connection;

    public WindowsHubService(HttpClient http, WindowsAuthService auth)
    {
        _http = http;
        _auth = auth;
    }

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    /// <summary>
    /// Connects once and returns; when the server cannot be reached the first time, the start is
    /// tried again in the background until it connects or DisconnectAsync is called. A connection
    /// that gave up (its token refused) is replaced.
    /// </summary>
    public async Task ConnectAsync()
    {
        var previous = _connection;
        if (previous is { State: not HubConnectionState.Disconnected }) return;
        var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(_http.BaseAddress!, "hubs/callcenter"), o => o.AccessTokenProvider = _auth.GetTokenAsync)
            .WithAutomaticReconnect(new RetryPolicy())
            .Build();

        connection.On<AgentStatusUpdate>("AgentStatusChanged", u => OnAgentStatusChanged?.Invoke(u));
        connection.On<string>("ConcurrentLoginBlocked", m => OnConcurrentLoginBlocked?.Invoke(m));
        // Not awaited: the handler disconnects this hub, which waits for the message loop that runs it.
        connection.On("ForceLogout", () => { if (OnForceLogout is { } handler) _ = Task.Run(handler); });
        connection.On<CallNotification>("IncomingCall", n => OnIncomingCall?.Invoke(n));
        connection.On<int>("CallEnded", id => OnCallEnded?.Invoke(id));
        connection.On<object>("NewCallbackTask", d => OnNewCallbackTask?.Invoke(d));
        connection.On<object>("CallbackTaskStarted", d => OnCallbackTaskStarted?.Invoke(d));
        connection.On<object>("CallbackTaskCompleted", d => OnCallbackTaskCompleted?.Invoke(d));
        connection.On<object>("CallbackTaskReverted", d => OnCallbackTaskReverted?.Invoke(d));
        connection.Reconnecting += _ => RaiseStateAsync(HubConnectionState.Reconnecting);
        connection.Reconnected += _ => RaiseStateAsync(HubConnectionState.Connected);
        connection.Closed += _ => RaiseStateAsync(HubConnectionState.Disconnected);

        _connection = connection;
        if (previous is not null) await previous.DisposeAsync();
        if (!await StartAsync(connection))
            _ = KeepStartingAsync(connection);
    }

    public async Task DisconnectAsync()
    {
        var connection = _connection;
        _connection = null;
        if (connection is not null)
            await connection.DisposeAsync();
    }

    public Task UpdateStatusAsync(int statusId) => InvokeAsync("UpdateStatus", statusId);
    public Task NotifyCallEndedAsync(int callId) => InvokeAsync("NotifyCallEnded", callId);
    public Task UpdateGatewayHealthAsync(GatewayHealthUpdate update) => InvokeAsync("UpdateGatewayHealth", update);

    private async Task InvokeAsync(string method, object arg)
    {
        if (_connection is not { State: HubConnectionState.Connected } connection) return;
        // The connection can drop during the call; the page goes on either way.
        try { await connection.InvokeAsync(method, arg); }
        catch (Exception) { }
    }

    /// <summary>True when no further start is needed: connected, or the token was refused.</summary>
    private async Task<bool> StartAsync(HubConnection connection)
    {
        RaiseState(HubConnectionState.Connecting);
        try
        {
            await connection.StartAsync();
        }
        catch (Exception ex)
        {
            RaiseState(HubConnectionState.Disconnected);
            return IsRefused(ex);
        }
        RaiseState(HubConnectionState.Connected);
        return true;
    }

    private async Task KeepStartingAsync(HubConnection connection)
    {
        for (var attempt = 1; _connection == connection; attempt++)
        {
            await Task.Delay(RetryDelay(attempt));
            if (_connection != connection || await StartAsync(connection)) return;
        }
    }

    private void RaiseState(HubConnectionState state) => OnConnectionStateChanged?.Invoke(state);

    private Task RaiseStateAsync(HubConnectionState state)
    {
        RaiseState(state);
        return Task.CompletedTask;
    }

    /// <summary>A revoked token: trying again cannot help.</summary>
    private static bool IsRefused(Exception? ex) => ex is HttpRequestException { StatusCode: HttpStatusCode.Unauthorized };

    private static TimeSpan RetryDelay(long attempt) => TimeSpan.FromSeconds(Math.Min(attempt, 5));

    /// <summary>Reconnects without end (0, 1, 2 ... 5 s apart) unless the server refuses the token.</summary>
    private sealed class RetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext context) =>
            IsRefused(context.RetryReason) ? null : RetryDelay(context.PreviousRetryCount);
    }
}
