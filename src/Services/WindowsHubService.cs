using CallCenter.Shared.DTOs;
using Microsoft.AspNetCore.SignalR.Client;

namespace CallCenter.Windows.Services;

/// <summary>The agent's SignalR connection to the call-center hub (issue 3).</summary>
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

    public bool IsConnected => false;

    /// <summary>Leaves the hub disconnected until issue 3 lands.</summary>
    public Task ConnectAsync() => Task.CompletedTask;
    public Task DisconnectAsync() => Task.CompletedTask;
    public Task UpdateStatusAsync(int statusId) => Task.CompletedTask;
    public Task NotifyCallEndedAsync(int callId) => throw new NotImplementedException("issue 3");
    public Task UpdateGatewayHealthAsync(GatewayHealthUpdate update) => Task.CompletedTask;
}
