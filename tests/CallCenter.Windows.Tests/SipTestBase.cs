using System.Net.Http.Json;
using CallCenter.Server;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

/// <summary>What the SIP tests share: the app's SIP service registered as an agent, and the stand-in's calls.</summary>
public abstract class SipTestBase : AppTestBase
{
    protected ISipService Sip => Services.GetRequiredService<ISipService>();
    protected SipServer SipServer => Server.Services.GetRequiredService<SipServer>();

    /// <summary>Signs in and registers the line the server assigns.</summary>
    protected async Task<SipConnectionInfoDto> RegisterAsync(string user = "operator", string password = "Operator1!")
    {
        await SignInAsync(user, password);
        var info = (await Services.GetRequiredService<HttpClient>().GetFromJsonAsync<SipConnectionInfoDto>("api/sipaccounts/my/connection"))!;
        await Sip.InitializeAsync(info);
        Assert.True(Sip.IsRegistered);
        return info;
    }

    protected StubSipCall? LastCall()
    {
        lock (State.Lock) return State.SipCalls.LastOrDefault();
    }

    /// <summary>Rings the agent's line from 05334445566 through the control route.</summary>
    protected async Task<StubSipCall> RingAsync(string user = "operator")
    {
        (await StubPostAsync($"stub/sip/ring?user={user}&from=05334445566")).EnsureSuccessStatusCode();
        return LastCall()!;
    }
}
