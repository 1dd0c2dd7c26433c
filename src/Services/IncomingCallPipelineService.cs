namespace CallCenter.Windows.Services;

/// <summary>Takes an incoming SIP call through ring, IVR and transfer (issue 10).</summary>
public class IncomingCallPipelineService
{
    public event Func<string, string, Task>? OnShowIncomingCallPopup;
    public event Func<int?, string, string, Task>? OnIvrRouteSelected;
    public event Func<Task>? OnIvrFallback;

    public bool IsIvrActive { get; private set; }

    public Task HandleIncomingCallAsync(string callerUri, string callerDisplay) => throw new NotImplementedException("issue 10");
}
