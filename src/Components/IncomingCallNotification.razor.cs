/*
 * Shows an incoming-call popup with accept and reject buttons, or an IVR waiting panel, driven by
 * events from the hub, SIP and pipeline services. Hub calls open the popup directly when they are
 * ringing. SIP calls first run through the pipeline, which later raises a show-popup event or an
 * IVR route or fallback event that updates the same fields. The render reads incomingCall,
 * isSipCall and ivrActive; each handler changes them and re-renders through InvokeAsync, because
 * service events need not arrive on the renderer's context. Subscriptions are made in
 * OnInitialized and removed in Dispose.
 */
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CallCenter.Windows.Components;

/// <summary>
/// Gelen cagri bildirimi.
/// Hem SignalR cagrilari hem SIP gelen aramalari icin popup gosterir.
/// IVR gelen cagrilari: Pipeline service uzerinden ring → beklet → IVR popup → transfer.
/// </summary>
public class IncomingCallNotification : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute name added to every rendered element; the same literal is repeated inside the
    /// markup strings below, so both must stay identical for the styles to match.
    /// </summary>
    private const string ScopeAttribute = "b-k1f4dtu3ii";

    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private SystemTrayService TrayService { get; set; } = null!;
    [Inject] private IncomingCallPipelineService Pipeline { get; set; } = null!;
    [Inject] private ISipService SipService { get; set; } = null!;
    [Inject] private WindowsHubService HubService { get; set; } = null!;

    /// <summary>
    /// The call on screen; null hides the popup unless ivrActive is set.
    /// </summary>
    private CallNotification? incomingCall;
    /// <summary>
    /// True when the shown call came from SIP through the pipeline; decides whether accept and
    /// reject go through SipService or the hub.
    /// </summary>
    private bool isSipCall;
    /// <summary>
    /// While true, only the IVR waiting panel renders, taking priority over incomingCall.
    /// </summary>
    private bool ivrActive;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Checked first, so an active IVR hides the popup even when incomingCall is set.
        if (ivrActive)
        {
            // IVR aktifken sadece bekleme paneli gosterilir
            builder.AddMarkupContent(0,
                "<div class=\"incoming-call-overlay\" b-k1f4dtu3ii><div class=\"incoming-call-popup ivr-mode\" b-k1f4dtu3ii>" +
                "<div class=\"call-icon-wrapper\" b-k1f4dtu3ii><div class=\"call-ring-animation ivr\" b-k1f4dtu3ii></div>\n" +
                "                <i class=\"bi bi-diagram-3-fill call-icon\" b-k1f4dtu3ii></i></div>\n\n" +
                "            <div class=\"caller-details\" b-k1f4dtu3ii><span class=\"call-label\" b-k1f4dtu3ii>IVR Aktif</span>\n" +
                "                <span class=\"caller-number\" b-k1f4dtu3ii>DTMF bekleniyor...</span></div></div></div>");
            return;
        }

        if (incomingCall == null) return;

        // Sequence numbers are fixed per call site. OpenScopedElement uses sequence to sequence+2,
        // and AddScopedSpan also uses sequence+3, so call sites step by 3 or 4 (1, 4, 7, then 8,
        // 11, 12).
        OpenScopedElement(builder, 1, "div", "incoming-call-overlay");
        OpenScopedElement(builder, 4, "div", "incoming-call-popup");

        builder.AddMarkupContent(7,
            "<div class=\"call-icon-wrapper\" b-k1f4dtu3ii><div class=\"call-ring-animation\" b-k1f4dtu3ii></div>\n" +
            "                <i class=\"bi bi-telephone-fill call-icon\" b-k1f4dtu3ii></i></div>\n\n            ");

        // Arayan bilgileri
        OpenScopedElement(builder, 8, "div", "caller-details");
        builder.AddMarkupContent(11, "<span class=\"call-label\" b-k1f4dtu3ii>Gelen Arama</span>");

        // With a CRM name, the name comes first, then the company if present, then a smaller
        // number line. Without a name, the number alone fills the caller-number span.
        if (!string.IsNullOrEmpty(incomingCall.CrmContactName))
        {
            AddScopedSpan(builder, 12, "caller-name", incomingCall.CrmContactName);

            if (!string.IsNullOrEmpty(incomingCall.CrmContactCompany))
                AddScopedSpan(builder, 16, "caller-company", incomingCall.CrmContactCompany);

            // Built by hand instead of with AddScopedSpan because it needs an extra inline style
            // attribute.
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "caller-number");
            builder.AddAttribute(22, "style", "font-size: .85rem; opacity: .8;");
            builder.AddAttribute(23, ScopeAttribute);
            builder.AddContent(24, incomingCall.CallerNumber);
            builder.CloseElement();
        }
        else
        {
            AddScopedSpan(builder, 25, "caller-number", incomingCall.CallerNumber);
        }

        if (!string.IsNullOrEmpty(incomingCall.QueueName))
        {
            OpenScopedElement(builder, 29, "span", "call-queue");
            builder.AddMarkupContent(32, "<i class=\"bi bi-people-fill me-1\" b-k1f4dtu3ii></i>");
            builder.AddContent(33, incomingCall.QueueName);
            builder.CloseElement();
        }

        builder.CloseElement(); // caller-details
        builder.AddMarkupContent(34, "\n\n            ");

        // Cevapla / Reddet butonlari
        OpenScopedElement(builder, 35, "div", "call-actions");

        builder.OpenElement(38, "button");
        builder.AddAttribute(39, "class", "btn call-action-btn accept");
        // Creating the callback with this as receiver makes the component re-render after the
        // handler completes, which is why AcceptCall and RejectCall don't call StateHasChanged
        // themselves.
        builder.AddAttribute(40, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcceptCall));
        builder.AddAttribute(41, ScopeAttribute);
        builder.AddMarkupContent(42, "<i class=\"bi bi-telephone-fill\" b-k1f4dtu3ii></i>\n                    ");
        builder.AddMarkupContent(43, "<span b-k1f4dtu3ii>Cevapla</span>");
        builder.CloseElement();

        builder.AddMarkupContent(44, "\n                ");

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "class", "btn call-action-btn reject");
        builder.AddAttribute(47, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RejectCall));
        builder.AddAttribute(48, ScopeAttribute);
        builder.AddMarkupContent(49, "<i class=\"bi bi-telephone-x-fill\" b-k1f4dtu3ii></i>\n                    ");
        builder.AddMarkupContent(50, "<span b-k1f4dtu3ii>Reddet</span>");
        builder.CloseElement();

        builder.CloseElement(); // call-actions
        builder.CloseElement(); // incoming-call-popup
        builder.CloseElement(); // incoming-call-overlay
    }

    /// <summary>
    /// Opens an element and adds its class and scope attribute at the next two sequence numbers;
    /// the caller must close it.
    /// </summary>
    private static void OpenScopedElement(RenderTreeBuilder builder, int sequence, string elementName, string cssClass)
    {
        builder.OpenElement(sequence, elementName);
        builder.AddAttribute(sequence + 1, "class", cssClass);
        builder.AddAttribute(sequence + 2, ScopeAttribute);
    }

    private static void AddScopedSpan(RenderTreeBuilder builder, int sequence, string cssClass, string? text)
    {
        OpenScopedElement(builder, sequence, "span", cssClass);
        builder.AddContent(sequence + 3, text);
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Each handler subscribed here has a matching removal in Dispose, so the services keep no
        // reference to this component after it is disposed.
        HubService.OnIncomingCall += HandleIncomingCall;
        HubService.OnCallEnded += HandleCallEnded;
        SipService.OnIncomingCall += HandleSipIncomingCall;
        SipService.OnCallEnded += HandleSipCallEnded;

        // Pipeline'dan gelen popup ve IVR event'lerini dinle
        Pipeline.OnShowIncomingCallPopup += HandlePipelineShowPopup;
        Pipeline.OnIvrRouteSelected += HandleIvrRouteSelected;
        Pipeline.OnIvrFallback += HandleIvrFallback;
    }

    private void HandleIncomingCall(CallNotification notification)
    {
        // Only Ringing notifications open the popup; other status updates are ignored.
        if (notification.StatusId == CallStatuses.Ringing.Id)
        {
            incomingCall = notification;
            isSipCall = false;
            TrayService.BringToFront();
            InvokeAsync(StateHasChanged);
        }
    }

    private void HandleCallEnded(int callId)
    {
        // Clears the popup only when the ended call is the one shown; other calls' endings are
        // ignored.
        if (incomingCall?.CallId == callId)
        {
            incomingCall = null;
            InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// SipService.OnIncomingCall event'i raise edilince (SIP INVITE algilandi):
    /// Pipeline'a ring + WaitingScreen + IVR akisini baslat.
    /// Pipeline bitince event dogrudan HandlePipelineShowPopup'ta yakalanir.
    /// </summary>
    private async Task HandleSipIncomingCall(string callerUri, string callerDisplay)
    {
        // The pipeline call is awaited, so the window is raised before any ring or IVR wait it
        // performs.
        TrayService.BringToFront();

        // IVR delay + WaitingScreen + IVR flow baslat
        await Pipeline.HandleIncomingCallAsync(callerUri, callerDisplay);

        // After the pipeline returns, its IsIvrActive decides whether the waiting panel shows; the
        // popup itself arrives separately through HandlePipelineShowPopup.
        ivrActive = Pipeline.IsIvrActive;
        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Pipeline popup gerektirdiginde SIP arayisi icin gelen cagri popup'ini gosterir
    /// ve pencereyi one getirir.
    /// </summary>
    private Task HandlePipelineShowPopup(string callerUri, string callerDisplay)
    {
        // SIP calls carry no hub id, so CallId is 0. The display name is preferred; an empty
        // display name falls back to the raw caller URI.
        incomingCall = new CallNotification
        {
            CallId = 0,
            CallerNumber = !string.IsNullOrEmpty(callerDisplay) ? callerDisplay : callerUri,
            StatusId = CallStatuses.Ringing.Id
        };
        isSipCall = true;
        // Clearing ivrActive is required here, otherwise the IVR panel check in the render would
        // hide the new popup.
        ivrActive = false;

        TrayService.BringToFront();
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// IVR route tamamlandi — extension secildiyse transfer yap.
    /// </summary>
    private async Task HandleIvrRouteSelected(int? queueId, string extension, string holdMusicPath)
    {
        // The waiting panel closes whatever route was chosen.
        ivrActive = false;

        // A transfer happens only when the route names an extension; otherwise this just
        // re-renders.
        if (!string.IsNullOrEmpty(extension))
        {
            // Extension transfer
            await SipService.BlindTransferAsync(extension);
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// IVR timeout veya hata — IVR panelini kapat.
    /// </summary>
    private Task HandleIvrFallback()
    {
        ivrActive = false;
        return InvokeAsync(StateHasChanged);
    }

    private async Task HandleSipCallEnded()
    {
        // Hem incomingCall hem ivrActive temizlenmeli — yoksa overlay kalici sunuluyor
        if (isSipCall && incomingCall != null)
        {
            incomingCall = null;
            ivrActive = false;
            await InvokeAsync(StateHasChanged);
        }
        else if (ivrActive)
        {
            // incomingCall null ama ivrActive true — IVR cagrisi
            ivrActive = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task AcceptCall()
    {
        if (incomingCall == null) return;
        // Read before the awaits: a hang-up meanwhile clears incomingCall from another thread.
        var callerNumber = incomingCall.CallerNumber;

        // SIP uzerinden cevapla
        if (isSipCall)
        {
            // Only SIP calls are answered here; for hub calls, accepting only changes the agent
            // status and the page.
            await SipService.AnswerCallAsync();
        }

        // Durumu Busy'ye cek
        await HubService.UpdateStatusAsync(AgentStatuses.Busy.Id);

        // Cleared only after both awaits finish, so the popup stays up until answering and the
        // status update are done.
        incomingCall = null;

        // Navigation is skipped when the base-relative path already starts with "dialer", ignoring
        // case. The number is escaped and null becomes empty; for example, "+90 555" becomes
        // "%2B90%20555".
        if (!NavigationManager.ToBaseRelativePath(NavigationManager.Uri).StartsWith("dialer", StringComparison.OrdinalIgnoreCase))
            NavigationManager.NavigateTo($"/dialer?number={Uri.EscapeDataString(callerNumber ?? "")}");
    }

    private async Task RejectCall()
    {
        if (incomingCall == null) return;

        // SIP uzerinden reddet
        if (isSipCall)
        {
            // Hangs up the SIP call that is ringing; hub calls are instead reported by their
            // CallId.
            await SipService.HangupAsync();
        }
        else
        {
            // SignalR cagrisi ise hub uzerinden bildir
            await HubService.NotifyCallEndedAsync(incomingCall.CallId);
        }

        // Cleared after the hangup or hub notification completes; the re-render comes from the
        // click callback.
        incomingCall = null;
    }

    /// <summary>
    /// Removes every subscription made in OnInitialized, one for one.
    /// </summary>
    public void Dispose()
    {
        HubService.OnIncomingCall -= HandleIncomingCall;
        HubService.OnCallEnded -= HandleCallEnded;
        SipService.OnIncomingCall -= HandleSipIncomingCall;
        SipService.OnCallEnded -= HandleSipCallEnded;
        Pipeline.OnShowIncomingCallPopup -= HandlePipelineShowPopup;
        Pipeline.OnIvrRouteSelected -= HandleIvrRouteSelected;
        Pipeline.OnIvrFallback -= HandleIvrFallback;
    }
}
