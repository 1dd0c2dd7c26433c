namespace CallCenter.Windows.Services;

/// <summary>Tells the layout that the server no longer accepts this session.</summary>
public class WindowsSessionEvents
{
    public event Func<string, Task>? SessionInvalidated;

    public async Task RaiseSessionInvalidatedAsync(string reason)
    {
        var handlers = SessionInvalidated;
        if (handlers is null) return;
        foreach (Func<string, Task> handler in handlers.GetInvocationList())
            await handler(reason);
    }
}
