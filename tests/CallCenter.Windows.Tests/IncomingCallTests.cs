using System.Net.Http.Json;
using Bunit;
using CallCenter.Server;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Components;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

/// <summary>Incoming SIP calls through IncomingCallNotification and the pipeline, and the TransferDialog, against the stand-in.</summary>
public class IncomingCallTests : AppTestBase
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    private ISipService Sip => Services.GetRequiredService<ISipService>();
    private SipServer SipServer => Server.Services.GetRequiredService<SipServer>();

    private async Task<IRenderedComponent<IncomingCallNotification>> RegisterAsync(string user, string password)
    {
        await SignInAsync(user, password);
        var info = await Services.GetRequiredService<HttpClient>().GetFromJsonAsync<SipConnectionInfoDto>("api/sipaccounts/my/connection");
        await Sip.InitializeAsync(info!);
        return Render<IncomingCallNotification>();
    }

    private async Task<StubSipCall> RingAsync(string user)
    {
        (await new HttpClient().PostAsync($"{ApiUrl}stub/sip/ring?user={user}&from=05334445566", null)).EnsureSuccessStatusCode();
        lock (State.Lock) return State.SipCalls[^1];
    }

    /// <summary>The seeded IVR of 'ivr' (digit 1 → 2101, 2 → 2102) with other times.</summary>
    private void SetIvr(int delaySeconds, int timeoutSeconds)
    {
        lock (State.Lock)
        {
            var settings = State.IvrSettings.Single(s => s.UserId == 5);
            (settings.DelaySeconds, settings.DtmfTimeoutSeconds) = (delaySeconds, timeoutSeconds);
        }
    }

    [Fact]
    public async Task Without_ivr_the_popup_shows_the_caller_answers_rejects_and_closes_when_the_caller_hangs_up()
    {
        var popup = await RegisterAsync("operator", "Operator1!");

        var answered = await RingAsync("operator");
        popup.WaitForAssertion(() => Assert.Contains("05334445566", popup.Find(".incoming-call-popup").TextContent), Wait);
        await popup.Find("button.accept").ClickAsync(new());
        await WaitUntilAsync(() => answered.State == "Answered" && Sip.IsInCall);
        Assert.EndsWith("/dialer?number=05334445566", Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Empty(popup.FindAll(".incoming-call-popup"));
        await Sip.HangupAsync();

        var rejected = await RingAsync("operator");
        popup.WaitForAssertion(() => popup.Find("button.reject"), Wait);
        await popup.Find("button.reject").ClickAsync(new());
        await WaitUntilAsync(() => rejected.ResponseCode == 486);
        Assert.Empty(popup.FindAll(".incoming-call-popup"));

        var hungUp = await RingAsync("operator");
        popup.WaitForAssertion(() => popup.Find(".incoming-call-popup"), Wait);
        await SipServer.HangUpAsync(hungUp);
        popup.WaitForAssertion(() => Assert.Empty(popup.FindAll(".incoming-call-popup")), Wait);
    }

    [Fact]
    public async Task With_ivr_the_call_rings_then_the_callers_digit_transfers_it_to_the_options_extension()
    {
        SetIvr(delaySeconds: 1, timeoutSeconds: 30);
        var popup = await RegisterAsync("ivr", "Ivr12345!");

        var call = await RingAsync("ivr");
        await WaitUntilAsync(() => Sip.GetLinesAsync().Result.Count == 1);
        Assert.Equal("Ringing", call.State);
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup), Wait);
        await WaitUntilAsync(() => call.State == "Answered");

        await SipServer.SendDtmfAsync(call, "2");
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup), Wait);
        await WaitUntilAsync(() => call.State == "Transferred" && !Sip.IsInCall);
        Assert.Equal("2102", call.TransferTarget);
    }

    [Fact]
    public async Task Ivr_leaves_the_call_with_the_agent_on_an_unknown_digit_or_none_in_time_and_ends_when_the_caller_hangs_up()
    {
        SetIvr(delaySeconds: 0, timeoutSeconds: 30);
        var popup = await RegisterAsync("ivr", "Ivr12345!");
        var pipeline = Services.GetRequiredService<IncomingCallPipelineService>();

        var unknown = await RingAsync("ivr");
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup), Wait);
        await WaitUntilAsync(() => unknown.State == "Answered");
        await SipServer.SendDtmfAsync(unknown, "9");
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup), Wait);
        Assert.True(unknown.State == "Answered" && Sip.IsInCall && !pipeline.IsIvrActive);
        await Sip.HangupAsync();

        var hungUp = await RingAsync("ivr");
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup), Wait);
        await WaitUntilAsync(() => hungUp.State == "Answered");
        await SipServer.HangUpAsync(hungUp);
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup), Wait);
        await WaitUntilAsync(() => !pipeline.IsIvrActive);

        SetIvr(delaySeconds: 0, timeoutSeconds: 1);
        var silent = await RingAsync("ivr");
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup), Wait);
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup), Wait);
        Assert.True(silent.State == "Answered" && Sip.IsInCall);
    }

    [Fact]
    public async Task Dialer_transfer_dialog_closes_on_iptal_transfers_no_empty_number_and_transfers_to_the_typed_one()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Dialer>();
        page.WaitForAssertion(() => Assert.Contains("SIP Kayitli", page.Markup), Wait);
        Assert.True(await Sip.MakeCallAsync("05321112233"));
        StubSipCall call;
        lock (State.Lock) call = State.SipCalls[^1];

        page.WaitForAssertion(() => page.Find("button[title='Transfer']"), Wait);
        await page.Find("button[title='Transfer']").ClickAsync(new());
        await page.Find(".modal-footer .btn-secondary").ClickAsync(new());
        Assert.Empty(page.FindAll(".modal"));

        await page.Find("button[title='Transfer']").ClickAsync(new());
        page.Find("input.transfer-number").Input("abc");
        await page.Find("button.transfer-confirm").ClickAsync(new());
        Assert.Equal("Answered", call.State);

        page.Find("input.transfer-number").Input("1002");
        await page.Find("button.transfer-confirm").ClickAsync(new());
        await WaitUntilAsync(() => call.State == "Transferred" && !Sip.IsInCall);
        Assert.Equal("1002", call.TransferTarget);
        Assert.Empty(page.FindAll(".modal"));
    }
}
