namespace CallCenter.Windows.Services;

/// <summary>Tells the layout that the server no longer accepts this session.</summary>
public class WindowsSessionEvents
{
    private readonly object _gate = new();
    private Func<string, Task>? _sessionInvalidated;
    private string? _keptReason;

    /// <summary>
    /// An invalidation raised while no handler listens (the layout attaches after its first calls)
    /// is kept and handed to the first handler that attaches.
    /// </summary>
    public event Func<string, Task>? SessionInvalidated
    {
        add
        {
            string? reason;
            lock (_gate) { _sessionInvalidated += value; reason = _keptReason; _keptReason = null; }
            if (reason is not null && value is not null) _ = value(reason);
        }
        remove { lock (_gate) _sessionInvalidated -= value; }
    }

    public async Task RaiseSessionInvalidatedAsync(string reason)
    {
        Func<string, Task>? handlers;
        lock (_gate) { handlers = _sessionInvalidated; if (handlers is null) _keptReason = reason; }
        if (handlers is null) return;
        foreach (Func<string, Task> handler in handlers.GetInvocationList())
            await handler(reason);
    }

    /// <summary>Drops a kept invalidation, so one of an ended session cannot end the next.</summary>
    public void ClearKept()
    {
        lock (_gate) _keptReason = null;
    }
}
