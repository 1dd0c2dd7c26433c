/*
 * Runs the app's SIP service, the Dialer page and the active-calls page against the stub SIP
 * server on loopback. Each test signs in and registers its line, either through RegisterAsync or
 * by rendering the Dialer, which registers on its own. It then drives calls from both ends: the
 * app side through ISipService or bUnit clicks, and the far side through stub control routes and
 * SipServer. Results are read from the stub's recorded calls (LastCall, State.SipCalls) and from
 * the service's flags and events. The dialled number selects how the stub answers, as the
 * assertions show: 05550000503 fails with 503, 05559990000 keeps ringing, and 05550000486 is busy
 * and refuses transfers.
 */
using System.Net.Http.Json;
using Bunit;
using CallCenter.Server;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Pages.Calls;
using CallCenter.Windows.Models;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

/// <summary>The SIP user agent against the SIP stand-in on loopback, through the Dialer and SipService.</summary>
public class SipTests : SipTestBase
{
    [Fact]
    public void Digest_response_follows_rfc_2617()
    {
        // Pins SipDigest.Response to a fixed expected hash for one set of credentials, realm,
        // method, URI, nonce, qop "auth", nonce count and client nonce, so any change in how the
        // response is built fails here.
        Assert.Equal("6629fae49393a05397450978507c4ef1", SipDigest.Response("Mufasa", "testrealm@host.com", "Circle Of Life",
            "GET", "/dir/index.html", "dcd98b7102dd2f0e8b11d0f600bfb0c093", "auth", "00000001", "0a4f113b"));
    }

    [Fact]
    public async Task Dialer_registers_its_line_and_shows_the_voicemail_count_which_dials_voicemail()
    {
        // The test signs in without registering, because rendering the Dialer performs the
        // registration itself.
        await SignInAsync("operator", "Operator1!");
        var page = Render<Dialer>();
        page.WaitForAssertion(() => Assert.Contains("SIP Kayitli", page.Markup));
        // The seeded voicemail count for this line is 2.
        page.WaitForAssertion(() => Assert.Equal("2", page.Find("button[title='Sesli Mesaj'] span").TextContent));

        await StubPostAsync("stub/sip/lines/1/voicemail?count=5");
        page.WaitForAssertion(() => Assert.Equal("5", page.Find("button[title='Sesli Mesaj'] span").TextContent));

        // The voicemail button dials *97, and the test finishes once the stub records that call as
        // answered.
        await page.InvokeAsync(() => page.Find("button[title='Sesli Mesaj']").ClickAsync(new()));
        await WaitUntilAsync(() => LastCall() is { Number: "*97", State: "Answered" });
    }

    [Fact]
    public async Task Registration_fails_with_the_servers_answer_or_the_unsupported_transport()
    {
        // The test registers successfully first, so the only failure reasons collected come from
        // the two re-initializations below.
        var info = await RegisterAsync();
        var failures = new List<string>();
        Sip.OnRegistrationFailed += reason => { failures.Add(reason); return Task.CompletedTask; };

        // With a wrong password, the server's status line ("403 Forbidden") is passed through as
        // the failure reason.
        info.Password = "yanlis";
        await Sip.InitializeAsync(info);
        // A transport the client does not handle fails with a reason that names the transport.
        info.Transport = "SCTP";
        await Sip.InitializeAsync(info);

        // After failed re-initializations the service is no longer registered, even though the
        // first registration succeeded.
        Assert.False(Sip.IsRegistered);
        Assert.Equal(["403 Forbidden", "Desteklenmeyen SIP transport: SCTP"], failures);
    }

    [Theory]
    [InlineData(3, "TLS")]
    [InlineData(4, "WSS")]
    public async Task Secure_transport_needs_the_trusted_certificate_then_registers_and_carries_a_call(int gatewayId, string transport)
    {
        await SignInAsync("operator", "Operator1!");
        // The gatewayId query asks for the connection details of one gateway; in this data,
        // gateway 3 uses TLS and gateway 4 uses WSS.
        var info = (await Services.GetRequiredService<HttpClient>()
            .GetFromJsonAsync<SipConnectionInfoDto>($"api/sipaccounts/my/connection?gatewayId={gatewayId}"))!;
        var failures = new List<string>();
        Sip.OnRegistrationFailed += reason => { failures.Add(reason); return Task.CompletedTask; };

        // With no trusted certificate configured, registration fails exactly once, with a reason
        // that mentions the certificate.
        await Sip.InitializeAsync(info);
        Assert.Contains("certificate", Assert.Single(failures));
        Assert.False(Sip.IsRegistered);

        // The setting is changed in configuration at run time, and the next InitializeAsync picks
        // it up, so the same info now registers.
        Services.GetRequiredService<IConfiguration>()["Sip:TrustedCertificate"] = Path.Combine(DataHome, "stub-data", "sip-tls.crt");
        await Sip.InitializeAsync(info);
        Assert.True(Sip.IsRegistered);
        Assert.True(await Sip.MakeCallAsync("05321112233"));
        var call = LastCall()!;
        // The stub records the transport that the call's signalling arrived on.
        Assert.Equal(transport, call.Transport);
        // More than five echoed packets shows that media reached the stub and came back over the
        // secured setup.
        await WaitUntilAsync(() => call.EchoedPackets > 5);
        await Sip.HangupAsync();
        // The test waits for both ends: the stub marks the call ended, and the service leaves its
        // in-call state.
        await WaitUntilAsync(() => call.State == "Ended" && !Sip.IsInCall);
    }

    [Fact]
    public async Task Transfer_the_far_end_refuses_leaves_the_call_connected_and_holdable()
    {
        await RegisterAsync();
        Assert.True(await Sip.MakeCallAsync("05321112233"));
        var call = LastCall()!;

        // BlindTransferAsync returns true even though the far end refuses the target, so success
        // here only means the transfer request was made.
        Assert.True(await Sip.BlindTransferAsync("05550000486"));
        // After the refusal, the single line falls back to Connected, and the call is still there
        // to put on hold.
        await WaitUntilAsync(() => Sip.GetLinesAsync().Result.Single().State == LineState.Connected);
        Assert.True(await Sip.HoldAsync());
        // The stub still shows the call as answered, with no transfer target recorded.
        Assert.Equal(("Answered", null), (call.State, call.TransferTarget));
    }

    [Fact]
    public async Task Outbound_call_connects_echoes_sends_dtmf_holds_resumes_and_ends_with_bye()
    {
        await RegisterAsync();
        var ended = 0;
        // This counter checks that OnCallEnded is raised exactly once for one hang-up.
        Sip.OnCallEnded += () => { ended++; return Task.CompletedTask; };

        Assert.True(await Sip.MakeCallAsync("05321112233"));
        var call = LastCall()!;
        Assert.Equal("Answered", call.State);
        // The digits arrive one at a time, and the stub joins them in order as "42".
        await Sip.SendDtmfAsync("4");
        await Sip.SendDtmfAsync("2");
        Assert.True(await Sip.HoldAsync());
        // Hold is checked on both ends: HeldByAgent on the stub and IsOnHold in the service.
        Assert.True(call.HeldByAgent && Sip.IsOnHold);
        Assert.True(await Sip.UnholdAsync());
        Assert.False(call.HeldByAgent || Sip.IsOnHold);
        await WaitUntilAsync(() => call.EchoedPackets > 5);

        await Sip.HangupAsync();
        await WaitUntilAsync(() => call.State == "Ended");
        Assert.Equal(("42", 1), (call.Digits, ended));
        Assert.False(Sip.IsInCall);
    }

    [Fact]
    public async Task Hangup_while_ringing_cancels_and_a_refused_number_fails_with_its_code()
    {
        // A cancelled ring raises OnCallEnded, while a refused number raises OnCallFailed with the
        // code and reason phrase; the shared list records both the kind and the order of events.
        await RegisterAsync();
        var events = new List<string>();
        Sip.OnCallEnded += () => { events.Add("ended"); return Task.CompletedTask; };
        Sip.OnCallFailed += error => { events.Add(error); return Task.CompletedTask; };

        // The call is not awaited, because MakeCallAsync only completes once the ringing call is
        // settled.
        var ringing = Sip.MakeCallAsync("05559990000");
        await WaitUntilAsync(() => LastCall()?.State == "Ringing" && Sip.IsInCall);
        await Sip.HangupAsync();
        // A call hung up while still ringing is cancelled at the stub, and MakeCallAsync returns
        // false.
        Assert.False(await ringing);
        Assert.Equal("Cancelled", LastCall()!.State);

        // The refusal raises only OnCallFailed and not OnCallEnded, which leaves exactly two
        // events in the list.
        Assert.False(await Sip.MakeCallAsync("05550000503"));
        Assert.Equal(["ended", "503 Service Unavailable"], events);
    }

    [Fact]
    public async Task Dialer_retries_a_busy_number_on_another_line_of_the_gateway()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Dialer>();
        page.WaitForAssertion(() => Assert.Contains("SIP Kayitli", page.Markup));

        await page.InvokeAsync(() => page.Find("input.number-input").Input("05551110486"));
        await page.InvokeAsync(() => page.Find("button.call-start").ClickAsync(new()));

        page.WaitForAssertion(() => Assert.Contains("Kapat", page.Markup));
        var (busy, answered) = (State.SipCalls[^2], LastCall()!);
        Assert.Equal((486, 1, "Answered", 2), (busy.ResponseCode, busy.LineId, answered.State, answered.LineId));
        lock (State.Lock) Assert.Equal([2], State.SipLines.Where(l => l.AssignedUserId == 1).Select(l => l.Id));

        await page.InvokeAsync(() => page.Find("button.call-end").ClickAsync(new()));
        // The test waits for the finished-recording text before dialling again, so the next number
        // starts from an idle Dialer.
        page.WaitForAssertion(() => Assert.Contains("Kayit tamamlandi", page.Markup));
        // This number is busy on every line, so the retries run out and the Dialer shows the
        // line-busy text.
        await page.InvokeAsync(() => page.Find("input.number-input").Input("05550000486"));
        await page.InvokeAsync(() => page.Find("button.call-start").ClickAsync(new()));
        page.WaitForAssertion(() => Assert.Contains("Hat mesgul", page.Markup));
    }

    [Fact]
    public async Task Incoming_call_rings_is_answered_gets_dtmf_and_ends_by_the_callers_bye()
    {
        await RegisterAsync();
        var events = new List<string>();
        // The caller's URI, the DTMF digit and the end are collected in arrival order; the
        // Assert.Equal below checks both what arrived and the sequence.
        Sip.OnIncomingCall += (uri, display) => { events.Add(uri); return Task.CompletedTask; };
        Sip.OnDtmfReceived += digit => { events.Add(digit); return Task.CompletedTask; };
        Sip.OnCallEnded += () => { events.Add("ended"); return Task.CompletedTask; };

        var call = await RingAsync();
        await WaitUntilAsync(() => events.Count == 1);
        // Ringing alone does not put the service in a call; only answering does.
        Assert.False(Sip.IsInCall);
        await Sip.AnswerCallAsync();
        await WaitUntilAsync(() => call.State == "Answered");
        // Here the far end sends the DTMF digit and the BYE, through SipServer.
        await SipServer.SendDtmfAsync(call, "7");
        await SipServer.HangUpAsync(call);

        await WaitUntilAsync(() => events.Count == 3);
        Assert.Equal(["sip:05334445566@127.0.0.1", "7", "ended"], events);
    }

    [Fact]
    public async Task Incoming_call_is_refused_under_dnd_and_answered_by_auto_answer_without_ringing_the_agent()
    {
        await RegisterAsync();
        var rung = 0;
        Sip.OnIncomingCall += (_, _) => { rung++; return Task.CompletedTask; };

        // Under DND, the stub records a 486 busy response for the incoming call.
        Sip.SetDnd(true);
        var dnd = await RingAsync();
        await WaitUntilAsync(() => dnd.ResponseCode == 486);

        Sip.SetDnd(false);
        // With auto-answer on, the call is answered without raising OnIncomingCall, so rung stays
        // 0 across both calls.
        Sip.SetAutoAnswer(true);
        var auto = await RingAsync();
        await WaitUntilAsync(() => auto.State == "Answered" && Sip.IsInCall);
        Assert.Equal(0, rung);
    }

    [Fact]
    public async Task Dialer_shows_two_lines_and_switching_holds_one_and_resumes_the_other()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Dialer>();
        page.WaitForAssertion(() => Assert.Contains("SIP Kayitli", page.Markup));
        Assert.True(await Sip.MakeCallAsync("05321112233"));
        var first = LastCall()!;
        // The second call arrives while the first is connected, and the test waits until the
        // service lists two lines.
        var second = await RingAsync();
        await WaitUntilAsync(() => Sip.GetLinesAsync().Result.Count == 2);
        // Answering the second call puts the first on hold.
        await Sip.AnswerCallAsync();

        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll(".line-panel .line-item").Count));
        Assert.True(first.HeldByAgent && !second.HeldByAgent);
        // Clicking the first line item switches back to it: the first call resumes and the second
        // is held. GetLinesAsync keeps the first call first.
        await page.InvokeAsync(() => page.Find(".line-panel .line-item").ClickAsync(new()));
        Assert.True(!first.HeldByAgent && second.HeldByAgent);
        Assert.Equal([LineState.Connected, LineState.OnHold], (await Sip.GetLinesAsync()).Select(l => l.State));
    }

    /// <summary>The team leader registered, on /calls/active, with a queue call ringing on the line.</summary>
    private async Task<IRenderedComponent<Active>> ActivePageWithQueueCallAsync()
    {
        // The team leader account is used here.
        await RegisterAsync("lider", "Lider123!");
        // Permissions and the hub connection are set up before the page renders.
        await Services.GetRequiredService<WindowsPermissionService>().LoadAsync();
        await ConnectHubAsync();
        var page = Render<Active>();
        // The queue call comes once the page has loaded its lists, which would replace a call added during the load.
        page.WaitForAssertion(() => Assert.Contains("Aktif arama yok", page.Markup));

        (await StubPostAsync("stub/queue-call", new QueueCallRequest("05321112233", "Satis", "lider", 1))).EnsureSuccessStatusCode();
        // The test returns only after the SIP line is ringing, so the card's answer button acts on
        // a live incoming call.
        await WaitUntilAsync(() => Sip.GetLinesAsync().Result.Any(l => l.State == LineState.Ringing));
        return page;
    }

    /// <summary>Waits for the element the last action renders, then clicks it inside the renderer.</summary>
    private static async Task ClickAsync(IRenderedComponent<Active> page, string selector)
    {
        // The element appears only after an asynchronous render, and Find on its own would throw
        // before then.
        page.WaitForElement(selector);
        await page.InvokeAsync(() => page.Find(selector).Click());
    }

    [Fact]
    public async Task Active_calls_page_answers_holds_and_ends_a_queue_call_on_the_sip_line()
    {
        var page = await ActivePageWithQueueCallAsync();

        // On the card, btn-success answers and later resumes, btn-warning holds, and btn-danger
        // ends the call.
        await ClickAsync(page, ".call-card-actions .btn-success");
        await WaitUntilAsync(() => LastCall()!.State == "Answered" && Sip.IsInCall);
        await ClickAsync(page, ".call-card-actions .btn-warning");
        await WaitUntilAsync(() => Sip.IsOnHold);
        await ClickAsync(page, ".call-card-actions .btn-success");
        await WaitUntilAsync(() => !Sip.IsOnHold);
        await ClickAsync(page, ".call-card-actions .btn-danger");
        await WaitUntilAsync(() => LastCall()!.State == "Ended" && !Sip.IsInCall);
    }

    [Fact]
    public async Task Active_calls_page_transfers_a_connected_queue_call_from_its_card()
    {
        var page = await ActivePageWithQueueCallAsync();
        await ClickAsync(page, ".call-card-actions .btn-success");
        await WaitUntilAsync(() => LastCall()!.State == "Answered" && Sip.IsInCall);

        // The btn-info button opens the transfer input.
        await ClickAsync(page, ".call-card-actions .btn-info");
        await page.InvokeAsync(() => page.Find("input.transfer-number").Input("1002"));
        await ClickAsync(page, "button.transfer-confirm");

        // A completed transfer is recorded with its target, the service leaves the call, and the
        // card disappears from the page.
        await WaitUntilAsync(() => LastCall() is { State: "Transferred", TransferTarget: "1002" } && !Sip.IsInCall);
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".call-card")));
    }
}
