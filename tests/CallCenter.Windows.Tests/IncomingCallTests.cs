/*
 * Drives SIP calls end to end through the rendered IncomingCallNotification popup, the Dialer page
 * and IncomingCallPipelineService, with SipServer acting as the caller and the shared State
 * holding the server side. Each test registers or signs in first, then rings or places a call. It
 * polls the call's State, ResponseCode and TransferTarget, the Sip flags and the popup markup,
 * because the popup and pipeline react asynchronously. SetIvr changes the seeded IVR timings, and
 * the pipeline applies them to the next call, even when they change in the middle of a test.
 */
using Bunit;
using CallCenter.Windows.Components;
using CallCenter.Windows.Models;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

/// <summary>Incoming SIP calls through IncomingCallNotification and the pipeline, and the TransferDialog, against the stand-in.</summary>
public class IncomingCallTests : SipTestBase
{
    /// <summary>The seeded IVR of 'ivr' (digit 1 → 2101, 2 → 2102) with other times.</summary>
    private void SetIvr(int delaySeconds, int timeoutSeconds)
    {
        // Changes the stored settings under State.Lock, the lock the other tests take whenever
        // they touch State; Single throws unless exactly one settings row belongs to user 5.
        lock (State.Lock)
        {
            var settings = State.IvrSettings.Single(s => s.UserId == 5);
            (settings.DelaySeconds, settings.DtmfTimeoutSeconds) = (delaySeconds, timeoutSeconds);
        }
    }

    [Fact]
    public async Task Without_ivr_the_popup_shows_the_caller_answers_rejects_and_closes_when_the_caller_hangs_up()
    {
        await RegisterAsync();
        var popup = Render<IncomingCallNotification>();

        // RingAsync returns the server-side call, whose fields are polled below to see what the
        // client did with it.
        var answered = await RingAsync();
        popup.WaitForAssertion(() => Assert.Contains("05334445566", popup.Find(".incoming-call-popup").TextContent));
        await popup.InvokeAsync(() => popup.Find("button.accept").ClickAsync(new()));
        await WaitUntilAsync(() => answered.State == "Answered" && Sip.IsInCall);
        // Accepting also navigates to the dialer with the caller's number in the query string,
        // here "/dialer?number=05334445566".
        Assert.EndsWith("/dialer?number=05334445566", Services.GetRequiredService<NavigationManager>().Uri);
        Assert.Empty(popup.FindAll(".incoming-call-popup"));
        await Sip.HangupAsync();

        var rejected = await RingAsync();
        popup.WaitForAssertion(() => popup.Find("button.reject"));
        await popup.InvokeAsync(() => popup.Find("button.reject").ClickAsync(new()));
        // 486 is the SIP Busy Here response, which the call records when the agent rejects.
        await WaitUntilAsync(() => rejected.ResponseCode == 486);
        Assert.Empty(popup.FindAll(".incoming-call-popup"));

        var hungUp = await RingAsync();
        popup.WaitForAssertion(() => popup.Find(".incoming-call-popup"));
        // The caller ends the call before anyone answers, so the popup has to close by itself.
        await SipServer.HangUpAsync(hungUp);
        popup.WaitForAssertion(() => Assert.Empty(popup.FindAll(".incoming-call-popup")));
    }

    [Fact]
    public async Task With_ivr_the_call_rings_then_the_callers_digit_transfers_it_to_the_options_extension()
    {
        // The one-second delay keeps the call ringing long enough to see it, and the 30-second
        // DTMF timeout keeps the timeout path out of this test.
        SetIvr(delaySeconds: 1, timeoutSeconds: 30);
        await RegisterAsync("ivr", "Ivr12345!");
        var popup = Render<IncomingCallNotification>();

        var call = await RingAsync("ivr");
        await WaitUntilAsync(() => Sip.GetLinesAsync().Result.Count == 1);
        // The call is still Ringing because the IVR waits DelaySeconds before answering, while the
        // popup already shows "IVR Aktif".
        Assert.Equal("Ringing", call.State);
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup));
        await WaitUntilAsync(() => call.State == "Answered");

        // The seeded IVR maps digit 2 to 2102, so the banner goes away and the call leaves the
        // agent as Transferred.
        await SipServer.SendDtmfAsync(call, "2");
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup));
        await WaitUntilAsync(() => call.State == "Transferred" && !Sip.IsInCall);
        Assert.Equal("2102", call.TransferTarget);
    }

    [Fact]
    public async Task Ivr_leaves_the_call_with_the_agent_on_an_unknown_digit_or_none_in_time_and_ends_when_the_caller_hangs_up()
    {
        SetIvr(delaySeconds: 0, timeoutSeconds: 30);
        await RegisterAsync("ivr", "Ivr12345!");
        var popup = Render<IncomingCallNotification>();
        var pipeline = Services.GetRequiredService<IncomingCallPipelineService>();

        var unknown = await RingAsync("ivr");
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup));
        await WaitUntilAsync(() => unknown.State == "Answered");
        // Digit 9 has no option, so the call stays Answered with the agent and IsIvrActive turns
        // false.
        await SipServer.SendDtmfAsync(unknown, "9");
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup));
        Assert.True(unknown.State == "Answered" && Sip.IsInCall && !pipeline.IsIvrActive);
        await Sip.HangupAsync();

        var hungUp = await RingAsync("ivr");
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup));
        await WaitUntilAsync(() => hungUp.State == "Answered");
        await SipServer.HangUpAsync(hungUp);
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup));
        await WaitUntilAsync(() => !pipeline.IsIvrActive);

        // This change applies from the next call on, which gets a one-second DTMF timeout.
        SetIvr(delaySeconds: 0, timeoutSeconds: 1);
        var silent = await RingAsync("ivr");
        popup.WaitForAssertion(() => Assert.Contains("IVR Aktif", popup.Markup));
        // No digit is sent, so the banner goes only when the timeout expires, and the call stays
        // answered with the agent.
        popup.WaitForAssertion(() => Assert.DoesNotContain("IVR Aktif", popup.Markup));
        Assert.True(silent.State == "Answered" && Sip.IsInCall);
    }

    [Fact]
    public async Task Dialer_transfer_dialog_closes_on_iptal_transfers_no_empty_number_and_transfers_to_the_typed_one()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<Dialer>();
        page.WaitForAssertion(() => Assert.Contains("SIP Kayitli", page.Markup));
        Assert.True(await Sip.MakeCallAsync("05321112233"));
        var call = LastCall()!;

        page.WaitForElement("button[title='Transfer']");
        await page.InvokeAsync(() => page.Find("button[title='Transfer']").ClickAsync(new()));
        await page.InvokeAsync(() => page.Find(".modal-footer .btn-secondary").ClickAsync(new()));
        Assert.Empty(page.FindAll(".modal"));

        await page.InvokeAsync(() => page.Find("button[title='Transfer']").ClickAsync(new()));
        // With "abc" entered, confirming transfers nothing: the call stays Answered and the dialog
        // stays open for the next entry.
        await page.InvokeAsync(() => page.Find("input.transfer-number").Input("abc"));
        await page.InvokeAsync(() => page.Find("button.transfer-confirm").ClickAsync(new()));
        Assert.Equal("Answered", call.State);

        await page.InvokeAsync(() => page.Find("input.transfer-number").Input("1002"));
        await page.InvokeAsync(() => page.Find("button.transfer-confirm").ClickAsync(new()));
        // A numeric target transfers the call to 1002, ends the agent's call and closes the
        // dialog.
        await WaitUntilAsync(() => call.State == "Transferred" && !Sip.IsInCall);
        Assert.Equal("1002", call.TransferTarget);
        Assert.Empty(page.FindAll(".modal"));
    }

    [Fact]
    public async Task Incoming_call_recorded_by_auto_record_is_finalised_when_the_caller_hangs_up()
    {
        // The Dialer registers itself, so once it shows the registration its handlers are attached.
        await SignInAsync("operator", "Operator1!");
        var dialer = Render<Dialer>();
        dialer.WaitForAssertion(() => Assert.Contains("SIP Kayitli", dialer.Markup));
        var call = await RingAsync();
        await WaitUntilAsync(() => Sip.GetLinesAsync().Result.Any(l => l.State == LineState.Ringing));

        await Sip.AnswerCallAsync();
        // Recording starts on answer without any StartRecordingAsync call.
        await WaitUntilAsync(() => Sip.IsRecording);
        await StubPostAsync($"stub/sip/calls/{call.Id}/hangup");

        // Finalising stops the recording and moves LastRecordingPath to a file ending in ".enc",
        // which must exist on disk.
        await WaitUntilAsync(() => !Sip.IsRecording && Sip.LastRecordingPath?.EndsWith(".enc") == true);
        Assert.True(File.Exists(Sip.LastRecordingPath));
    }
}
