using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

/// <summary>
/// What the hub and call-list tests share. Hub messages and loads re-render off the test thread, so
/// the tests find and act on an element inside InvokeAsync (no render in between), and wait for
/// what changes without a render (the stand-in's state, navigation) with WaitUntilAsync.
/// </summary>
public abstract class HubTestBase : AppTestBase
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    protected WindowsHubService Hub => Services.GetRequiredService<WindowsHubService>();
}
