using System.Net.Http.Json;
using CallCenter.Server;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

/// <summary>What the SIP tests share: the app's SIP service registered as the operator, and the stand-in's calls.</summary>
public abstract class SipTestBase : AppTestBase
{
    protected ISipService Sip => Services.GetRequiredService<ISipService>();
    protected SipServer SipServer => Server.Services.GetRequiredService<SipServer>();

    /// <summary>Signs in as the operator and registers the line the server assigns.</summary>
    protected async Task<SipConnectionInfoDto> RegisterAsync()
    {
        await SignInAsync("operator", "Operator1!");
        var info = (await Services.GetRequiredService<HttpClient>().GetFromJsonAsync<SipConnectionInfoDto>("api/sipaccounts/my/connection"))!;
        await Sip.InitializeAsync(info);
        Assert.True(Sip.IsRegistered);
        return info;
    }

    protected StubSipCall? LastCall()
    {
        lock (State.Lock) return State.SipCalls.LastOrDefault();
    }

    /// <summary>Rings the operator's line from a number through the control route.</summary>
    protected async Task<StubSipCall> RingAsync(string from = "05334445566")
    {
        var response = await new HttpClient().PostAsync($"{ApiUrl}stub/sip/ring?user=operator&from={from}", null);
        response.EnsureSuccessStatusCode();
        return LastCall()!;
    }
}
