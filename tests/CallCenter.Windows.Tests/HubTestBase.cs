using System.Net.Http.Json;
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

    /// <summary>Posts to the stand-in without the app's token, as a control route or another device would.</summary>
    protected async Task<HttpResponseMessage> StubPostAsync(string path, object? body = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        return await http.PostAsJsonAsync(path, body);
    }
}
