/*
 * Blazor page that lets an operator place and manage SIP calls: it builds its markup by hand,
 * registers the SIP client from a cached or API-supplied connection, and reacts to the SIP
 * service's events. Outgoing calls go through StartCall, which opens a CallSync record, dials, and
 * on busy or unavailable errors retries once on another line. A call can end through EndCall
 * (local hangup) or the HandleCallEnded event. Both capture the call ids, stop any recording in
 * the background, report the final recording path to CallSync and update the agent status. The
 * shared flags _callEndProcessing and _callEndedLocally keep the two end paths from overlapping.
 */
using System.Net.Http.Json;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Shared.Helpers;
using CallCenter.Windows.Components;
using CallCenter.Windows.Models;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Configuration;

namespace CallCenter.Windows.Pages;

/// <summary>
/// Requires an authenticated user; the same page answers the root path, /dashboard and /dialer, so
/// the Number query parameter can arrive on any of them.
/// </summary>
[Authorize]
[Route("/")]
[Route("/dashboard")]
[Route("/dialer")]
public class Dialer : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Connection details from the last successful API request are written here and read first by
    /// InitializeSip, so the client can still register when the API cannot be reached; the path
    /// lies under the user's local application data folder.
    /// </summary>
    private static readonly string SipCachePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CallCenter", "Data", "sip-connection.json");
    /// <summary>
    /// Only decides when StopRecordingForSyncAsync writes a slow-stop log line; the stop itself is
    /// still awaited to completion however long it takes.
    /// </summary>
    private static readonly TimeSpan RecordingStopSlowLogThreshold = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Attribute added to every rendered element so stylesheet rules scoped with it match this
    /// page's markup; the inline markup strings carry the same attribute literally, so both must
    /// change together.
    /// </summary>
    private const string CssScope = "b-7oda2wa3a5";

    [Inject] private CrmContactService CrmContactService { get; set; } = default!;

    [Inject] private IConfiguration Configuration { get; set; } = default!;

    [Inject] private NavigationManager NavigationManager { get; set; } = default!;

    [Inject] private SecureStorage Storage { get; set; } = default!;

    [Inject] private WindowsAuthService AuthService { get; set; } = default!;

    [Inject] private WindowsPermissionService PermService { get; set; } = default!;

    [Inject] private CallSyncService CallSync { get; set; } = default!;

    [Inject] private ToastService Toast { get; set; } = default!;

    [Inject] private HttpClient Http { get; set; } = default!;

    [Inject] private ISipService SipService { get; set; } = default!;

    [Inject] private WindowsHubService HubService { get; set; } = default!;

    /// <summary>
    /// Filled from the query string, e.g. /dialer?number=...; OnParametersSet copies it into the
    /// number field whenever it is non-empty.
    /// </summary>
    [SupplyParameterFromQuery] public string? Number { get; set; }

    /// <summary>
    /// Backing store for the phoneNumber property; write through the property so the value passes
    /// through the sanitizer.
    /// </summary>
    private string _phoneNumber = "";
    /// <summary>
    /// Text shown under the call buttons, with statusClass as its CSS class; nearly every handler
    /// overwrites the pair, and HandleCallEnded's background task compares statusMessage with the
    /// exact processing text before replacing it.
    /// </summary>
    private string statusMessage = "";
    private string statusClass = "";
    /// <summary>
    /// Shown as mm:ss while connected; the timer created in HandleCallAnswered rewrites it every
    /// second, and the end and failure paths reset it to 00:00.
    /// </summary>
    private string callDuration = "00:00";
    /// <summary>
    /// Label for the SIP badge, used only while SipService.IsRegistered is false; a registered
    /// service shows the fixed registered text instead.
    /// </summary>
    private string sipStatusText = "Baglaniyor...";
    /// <summary>
    /// Snapshot from SipService.GetLinesAsync, refreshed after answers, ends, line changes,
    /// switches and successful transfers; the render lists it only when two or more lines are in an
    /// active state.
    /// </summary>
    private List<LineInfo> lines = new();
    /// <summary>
    /// Gateways the user may choose from; a select is rendered only when there are at least two.
    /// </summary>
    private List<SipGatewaySummaryDto> _gateways = new();

    /// <summary>
    /// True from StartCall's checks until the call is answered, fails or is ended; while true the
    /// end button reads as cancel, DTMF is not sent and hold and transfer are hidden.
    /// </summary>
    private bool isCallStarting;
    /// <summary>
    /// One-second timer that drives callDuration; StopTimer disposes it and sets it to null, and
    /// HandleCallAnswered replaces it on each answer.
    /// </summary>
    private System.Timers.Timer? callTimer;
    private DateTime callStartTime;
    /// <summary>
    /// Identifiers of the call tracked in CallSync: the backend id here and the Uid from
    /// StartCallAsync below. The end paths copy both into locals and clear the fields before their
    /// background work, so that work keeps the ids of the call that ended even if a new call fills
    /// the fields.
    /// </summary>
    private int? currentCallId;
    private Guid? currentCallUid;
    /// <summary>
    /// Guard against handling one call end twice: EndCall and HandleCallEnded set it, only
    /// HandleCallEnded checks it, and it is cleared when the background recording and sync work
    /// finishes, when there is nothing to finish, or when a new call starts or is answered.
    /// </summary>
    private bool _callEndProcessing;
    /// <summary>
    /// Set as soon as the page ends a call so IsCallActive turns false even while
    /// SipService.IsInCall still reports a call; StartCall and HandleCallAnswered clear it again.
    /// </summary>
    private bool _callEndedLocally;

    /// <summary>
    /// Four rows of three keys in telephone layout; the letters are only a label, and the click
    /// handler passes just the digit string to PressKey.
    /// </summary>
    private readonly (string digit, string letters)[][] keypadRows =
    {
        new[] { ("1", ""), ("2", "ABC"), ("3", "DEF") },
        new[] { ("4", "GHI"), ("5", "JKL"), ("6", "MNO") },
        new[] { ("7", "PQRS"), ("8", "TUV"), ("9", "WXYZ") },
        new[] { ("*", ""), ("0", "+"), ("#", "") }
    };

    /// <summary>
    /// Every write, including the query parameter, keypad presses, picked contacts and the input
    /// binder, passes through PhoneHelper.Sanitize, so the stored value may differ from what was
    /// typed; reads return the stored value.
    /// </summary>
    private string phoneNumber
    {
        get => _phoneNumber;
        set => _phoneNumber = PhoneHelper.Sanitize(value);
    }

    /// <summary>
    /// Builds the whole page by hand. The integer first argument of each builder call is a sequence
    /// number the renderer uses to match frames between renders; each must be a literal constant
    /// tied to its place in the code, so new markup needs fresh numbers rather than reused or
    /// computed ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Operators see nothing here; any other role gets this warning, and the layout below is
        // dimmed with pointer events turned off so its buttons cannot be clicked.
        if (isAdminRole)
        {
            builder.AddMarkupContent(0, "<div class=\"alert alert-warning d-flex align-items-center\" b-7oda2wa3a5><i class=\"bi bi-exclamation-triangle-fill me-2\" b-7oda2wa3a5></i>\n<span b-7oda2wa3a5>Firma Yoneticisi rolundeki kullanicilar arama yapamaz. Arama yapmak icin Operator veya Ekip Lideri rolune gecin.</span></div>");
        }

        // Set only by OnInitializedAsync, when the upload-target settings enable neither platform
        // nor customer storage.
        if (!string.IsNullOrEmpty(_storageWarning))
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "alert alert-warning alert-dismissible d-flex align-items-center py-1 px-2 mb-1");
            builder.AddAttribute(3, "style", "font-size:0.75rem;");
            builder.AddAttribute(4, CssScope);
            builder.AddMarkupContent(5, "<i class=\"bi bi-exclamation-triangle-fill me-2\" b-7oda2wa3a5></i>\n");
            builder.OpenElement(6, "span");
            builder.AddAttribute(7, CssScope);
            builder.AddContent(8, _storageWarning);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "single-page-layout");
        builder.AddAttribute(11, "style", isAdminRole ? "opacity: 0.5; pointer-events: none;" : "");
        builder.AddAttribute(12, CssScope);

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "dialer-section");
        builder.AddAttribute(15, CssScope);

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "dialer-card");
        builder.AddAttribute(18, CssScope);

        // Baslik: gateway secimi ve SIP durumu
        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "dialer-header");
        builder.AddAttribute(21, CssScope);
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "d-flex justify-content-between align-items-center");
        builder.AddAttribute(24, CssScope);
        builder.AddMarkupContent(25, "<h5 b-7oda2wa3a5><i class=\"bi bi-telephone-fill me-2\" b-7oda2wa3a5></i>Cagri Takip</h5>\n");
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(28, CssScope);
        // With one gateway or none, the select gives way to a badge naming the active gateway, and
        // with no active connection info nothing is shown here.
        if (_gateways.Count > 1)
        {
            builder.OpenElement(29, "select");
            builder.AddAttribute(30, "class", "form-select form-select-sm");
            builder.AddAttribute(31, "style", "width:auto;max-width:160px;");
            // The select's value is _selectedGatewayId, which InitializeSip takes from the
            // connection's SipAccountId, while each option's value is the gateway Id; an option
            // appears selected only when these two agree.
            builder.AddAttribute(32, "value", _selectedGatewayId);
            builder.AddAttribute(33, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnGatewayChanged));
            // Locked during a call or a gateway switch; OnGatewayChanged repeats the call check
            // because the disabled state only reflects the last render.
            builder.AddAttribute(34, "disabled", IsCallActive || _isSwitchingGateway);
            builder.AddAttribute(35, CssScope);
            foreach (var gateway in _gateways)
            {
                builder.OpenElement(36, "option");
                builder.AddAttribute(37, "value", gateway.Id);
                builder.AddAttribute(38, CssScope);
                builder.AddContent(39, gateway.Name);
                builder.AddContent(40, " (");
                builder.AddContent(41, gateway.Transport);
                builder.AddContent(42, ")");
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        else if (_activeSipInfo != null)
        {
            builder.OpenElement(43, "span");
            builder.AddAttribute(44, "class", "badge bg-info text-dark");
            builder.AddAttribute(45, "title", "Aktif gateway");
            builder.AddAttribute(46, CssScope);
            builder.AddMarkupContent(47, "<i class=\"bi bi-hdd-network me-1\" b-7oda2wa3a5></i>");
            builder.AddContent(48, _activeSipInfo.GatewayName);
            builder.CloseElement();
        }
        builder.OpenElement(49, "span");
        // Badge colour and icon follow SipService.IsRegistered on every render; the text falls
        // back to sipStatusText while not registered.
        builder.AddAttribute(50, "class", "badge " + (SipService.IsRegistered ? "bg-success" : "bg-secondary") + " sip-badge");
        builder.AddAttribute(51, CssScope);
        builder.OpenElement(52, "i");
        builder.AddAttribute(53, "class", "bi " + (SipService.IsRegistered ? "bi-wifi" : "bi-wifi-off") + " me-1");
        builder.AddAttribute(54, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n");
        builder.AddContent(56, SipService.IsRegistered ? "SIP Kayitli" : sipStatusText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n\n");

        // Hizli islemler
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "quick-actions d-flex gap-1 mb-2");
        builder.AddAttribute(60, CssScope);
        builder.OpenElement(61, "button");
        // DND and auto-answer buttons only reflect and flip flags held by SipService; their colour
        // is read from the service each render.
        builder.AddAttribute(62, "class", "btn btn-sm " + (SipService.IsDndEnabled ? "btn-danger" : "btn-outline-secondary") + " quick-btn");
        builder.AddAttribute(63, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleDnd));
        builder.AddAttribute(64, "title", "Rahatsiz Etmeyin");
        builder.AddAttribute(65, CssScope);
        builder.AddMarkupContent(66, "<i class=\"bi bi-moon-fill\" b-7oda2wa3a5></i>\n");
        builder.AddMarkupContent(67, "<span class=\"d-none d-md-inline ms-1\" b-7oda2wa3a5>DND</span>");
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n");
        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "class", "btn btn-sm " + (SipService.IsAutoAnswerEnabled ? "btn-success" : "btn-outline-secondary") + " quick-btn");
        builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleAutoAnswer));
        builder.AddAttribute(72, "title", "Otomatik Cevap");
        builder.AddAttribute(73, CssScope);
        builder.AddMarkupContent(74, "<i class=\"bi bi-lightning-fill\" b-7oda2wa3a5></i>\n");
        builder.AddMarkupContent(75, "<span class=\"d-none d-md-inline ms-1\" b-7oda2wa3a5>Oto</span>");
        builder.CloseElement();
        // Mute and record buttons exist only while IsCallActive; when auto-recording is on, the
        // record button is disabled and carries the OTO badge, because HandleCallAnswered starts
        // the recording itself.
        if (IsCallActive)
        {
            builder.OpenElement(76, "button");
            builder.AddAttribute(77, "class", "btn btn-sm " + (SipService.IsMuted ? "btn-warning" : "btn-outline-secondary") + " quick-btn");
            builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMute));
            builder.AddAttribute(79, "title", "Sustur");
            builder.AddAttribute(80, CssScope);
            builder.OpenElement(81, "i");
            builder.AddAttribute(82, "class", "bi " + (SipService.IsMuted ? "bi-mic-mute-fill" : "bi-mic-fill"));
            builder.AddAttribute(83, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(84, "\n");
            builder.OpenElement(85, "span");
            builder.AddAttribute(86, "class", "d-none d-md-inline ms-1");
            builder.AddAttribute(87, CssScope);
            builder.AddContent(88, SipService.IsMuted ? "Acik" : "Kapa");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(89, "\n");
            builder.OpenElement(90, "button");
            builder.AddAttribute(91, "class", "btn btn-sm " + (SipService.IsRecording ? "btn-danger recording-pulse" : "btn-outline-secondary") + " quick-btn position-relative");
            builder.AddAttribute(92, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleRecording));
            builder.AddAttribute(93, "title", _autoRecordEnabled ? "Otomatik kayit aktif" : "Kayit");
            builder.AddAttribute(94, "disabled", _autoRecordEnabled);
            builder.AddAttribute(95, CssScope);
            builder.AddMarkupContent(96, "<i class=\"bi bi-record-circle-fill\" b-7oda2wa3a5></i>\n");
            builder.AddMarkupContent(97, "<span class=\"d-none d-md-inline ms-1\" b-7oda2wa3a5>Kayit</span>");
            if (_autoRecordEnabled)
            {
                builder.AddMarkupContent(98, "<span class=\"position-absolute top-0 start-100 translate-middle badge rounded-pill bg-info\" style=\"font-size: 0.55rem;\" b-7oda2wa3a5>OTO</span>");
            }
            builder.CloseElement();
        }
        // Read-only indicator: a span styled as a button with no click handler, showing the
        // server-controlled _autoRecordEnabled flag.
        builder.OpenElement(99, "span");
        builder.AddAttribute(100, "class", "btn btn-sm " + (_autoRecordEnabled ? "btn-info" : "btn-outline-secondary") + " quick-btn");
        builder.AddAttribute(101, "title", _autoRecordEnabled ? "Otomatik kayit aktif (admin tarafindan)" : "Otomatik kayit kapali");
        builder.AddAttribute(102, "style", "cursor: default;");
        builder.AddAttribute(103, CssScope);
        builder.AddMarkupContent(104, "<i class=\"bi bi-record-circle-fill me-1\" b-7oda2wa3a5></i>\n");
        builder.AddMarkupContent(105, "<span class=\"d-none d-md-inline\" b-7oda2wa3a5>OTO</span>");
        builder.CloseElement();
        // The voicemail button appears only when the service reports at least one message, and its
        // badge shows that count.
        if (SipService.VoicemailCount > 0)
        {
            builder.OpenElement(106, "button");
            builder.AddAttribute(107, "class", "btn btn-sm btn-outline-info quick-btn position-relative");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DialVoicemail));
            builder.AddAttribute(109, "title", "Sesli Mesaj");
            builder.AddAttribute(110, CssScope);
            builder.AddMarkupContent(111, "<i class=\"bi bi-voicemail\" b-7oda2wa3a5></i>\n");
            builder.OpenElement(112, "span");
            builder.AddAttribute(113, "class", "position-absolute top-0 start-100 translate-middle badge rounded-pill bg-danger");
            builder.AddAttribute(114, "style", "font-size: 0.6rem;");
            builder.AddAttribute(115, CssScope);
            builder.AddContent(116, SipService.VoicemailCount);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(117, "\n\n");

        // Ses seviyeleri
        builder.OpenElement(118, "div");
        builder.AddAttribute(119, "class", "audio-controls mb-2 px-2");
        builder.AddAttribute(120, CssScope);
        builder.OpenElement(121, "div");
        builder.AddAttribute(122, "class", "d-flex align-items-center gap-2 mb-1");
        builder.AddAttribute(123, CssScope);
        builder.AddMarkupContent(124, "<i class=\"bi bi-mic-fill text-muted small\" title=\"Mikrofon\" b-7oda2wa3a5></i>\n");
        builder.OpenElement(125, "input");
        builder.AddAttribute(126, "type", "range");
        builder.AddAttribute(127, "class", "form-range form-range-sm flex-grow-1");
        builder.AddAttribute(128, "min", "0");
        builder.AddAttribute(129, "max", "100");
        builder.AddAttribute(130, "step", "5");
        // The service holds volumes as floats from 0 to 1 and the slider shows percentages: 0.75
        // renders as 75, and moving the slider to 40 calls OnMicVolumeChange, which stores 0.4;
        // the slider moves in steps of 5.
        builder.AddAttribute(131, "value", (int)(SipService.MicrophoneVolume * 100f));
        builder.AddAttribute(132, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnMicVolumeChange));
        builder.AddAttribute(133, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(134, "\n");
        builder.OpenElement(135, "span");
        builder.AddAttribute(136, "class", "text-muted");
        builder.AddAttribute(137, "style", "font-size:0.65rem;min-width:30px;");
        builder.AddAttribute(138, CssScope);
        builder.AddContent(139, (int)(SipService.MicrophoneVolume * 100f));
        builder.AddContent(140, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(141, "\n");
        builder.OpenElement(142, "div");
        builder.AddAttribute(143, "class", "d-flex align-items-center gap-2");
        builder.AddAttribute(144, CssScope);
        builder.AddMarkupContent(145, "<i class=\"bi bi-speaker-fill text-muted small\" title=\"Hoparlor\" b-7oda2wa3a5></i>\n");
        builder.OpenElement(146, "input");
        builder.AddAttribute(147, "type", "range");
        builder.AddAttribute(148, "class", "form-range form-range-sm flex-grow-1");
        builder.AddAttribute(149, "min", "0");
        builder.AddAttribute(150, "max", "100");
        builder.AddAttribute(151, "step", "5");
        builder.AddAttribute(152, "value", (int)(SipService.SpeakerVolume * 100f));
        builder.AddAttribute(153, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSpeakerVolumeChange));
        builder.AddAttribute(154, CssScope);
        builder.CloseElement();
        builder.AddMarkupContent(155, "\n");
        builder.OpenElement(156, "span");
        builder.AddAttribute(157, "class", "text-muted");
        builder.AddAttribute(158, "style", "font-size:0.65rem;min-width:30px;");
        builder.AddAttribute(159, CssScope);
        builder.AddContent(160, (int)(SipService.SpeakerVolume * 100f));
        builder.AddContent(161, "%");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(162, "\n\n");

        // Numara girisi
        builder.OpenElement(163, "div");
        builder.AddAttribute(164, "class", "number-display");
        builder.AddAttribute(165, CssScope);
        builder.OpenElement(166, "input");
        builder.AddAttribute(167, "type", "text");
        builder.AddAttribute(168, "class", "form-control number-input");
        builder.AddAttribute(169, "placeholder", "Numara girin...");
        builder.AddAttribute(170, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // Two-way binding by hand: value is formatted from phoneNumber, and each input event runs
        // the binder lambda, which writes through the sanitizing setter; SetUpdatesAttributeName
        // tells the renderer that handler updates value so its copy of the attribute stays in step
        // with the browser.
        builder.AddAttribute(171, "value", BindConverter.FormatValue(phoneNumber));
        builder.AddAttribute(172, "oninput", EventCallback.Factory.CreateBinder(this, value => phoneNumber = value ?? "", phoneNumber));
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(173, CssScope);
        builder.CloseElement();
        // The clear button only shows when there is something to clear.
        if (!string.IsNullOrEmpty(phoneNumber))
        {
            builder.OpenElement(174, "button");
            builder.AddAttribute(175, "class", "btn btn-link clear-btn");
            builder.AddAttribute(176, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearNumber));
            builder.AddAttribute(177, CssScope);
            builder.AddMarkupContent(178, "<i class=\"bi bi-x-circle-fill\" b-7oda2wa3a5></i>");
            builder.CloseElement();
        }
        builder.OpenElement(179, "button");
        builder.AddAttribute(180, "class", "btn btn-link contacts-btn");
        builder.AddAttribute(181, "title", "Rehberden Sec");
        builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenContactPicker));
        builder.AddAttribute(183, CssScope);
        builder.AddMarkupContent(184, "<i class=\"bi bi-person-vcard-fill\" b-7oda2wa3a5></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(185, "\n\n");

        // Tus takimi
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "keypad");
        builder.AddAttribute(188, CssScope);
        foreach (var row in keypadRows)
        {
            builder.OpenElement(189, "div");
            builder.AddAttribute(190, "class", "keypad-row");
            builder.AddAttribute(191, CssScope);
            foreach (var key in row)
            {
                builder.OpenElement(192, "button");
                builder.AddAttribute(193, "class", "keypad-btn");
                // key is the foreach loop variable, so each lambda captures its own key and each
                // button sends its own digit.
                builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PressKey(key.digit)));
                builder.AddAttribute(195, CssScope);
                builder.OpenElement(196, "span");
                builder.AddAttribute(197, "class", "digit");
                builder.AddAttribute(198, CssScope);
                builder.AddContent(199, key.digit);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(key.letters))
                {
                    builder.OpenElement(200, "span");
                    builder.AddAttribute(201, "class", "letters");
                    builder.AddAttribute(202, CssScope);
                    builder.AddContent(203, key.letters);
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(204, "\n\n");

        // Arama butonlari
        builder.OpenElement(205, "div");
        builder.AddAttribute(206, "class", "call-actions");
        builder.AddAttribute(207, CssScope);
        // Start button when idle; it is disabled for a blank number or an unregistered client, and
        // StartCall checks both again because Enter in the number field reaches it without the
        // button.
        if (!IsCallActive)
        {
            builder.OpenElement(208, "button");
            builder.AddAttribute(209, "class", "btn call-btn call-start");
            builder.AddAttribute(210, "disabled", string.IsNullOrWhiteSpace(phoneNumber) || !SipService.IsRegistered);
            builder.AddAttribute(211, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartCall));
            builder.AddAttribute(212, CssScope);
            builder.AddMarkupContent(213, "<i class=\"bi bi-telephone-fill\" b-7oda2wa3a5></i>\n");
            builder.AddMarkupContent(214, "<span b-7oda2wa3a5>Ara</span>");
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(215, "div");
            builder.AddAttribute(216, "class", "in-call-actions");
            builder.AddAttribute(217, CssScope);
            // Hold and transfer appear only once the call is past the dialling stage; while
            // dialling only the end button, labelled as cancel, is shown.
            if (IsCallActive && !isCallStarting)
            {
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "class", "btn call-btn " + (SipService.IsOnHold ? "call-resume" : "call-hold"));
                builder.AddAttribute(220, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleHold));
                builder.AddAttribute(221, CssScope);
                builder.OpenElement(222, "i");
                builder.AddAttribute(223, "class", "bi " + (SipService.IsOnHold ? "bi-play-circle-fill" : "bi-pause-circle-fill"));
                builder.AddAttribute(224, CssScope);
                builder.CloseElement();
                builder.AddMarkupContent(225, "\n");
                builder.OpenElement(226, "span");
                builder.AddAttribute(227, CssScope);
                builder.AddContent(228, SipService.IsOnHold ? "Devam" : "Beklet");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(229, "\n");
                builder.OpenElement(230, "button");
                builder.AddAttribute(231, "class", "btn call-btn btn-outline-info");
                builder.AddAttribute(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenTransfer));
                builder.AddAttribute(233, "title", "Transfer");
                builder.AddAttribute(234, CssScope);
                builder.AddMarkupContent(235, "<i class=\"bi bi-arrow-left-right\" b-7oda2wa3a5></i>\n");
                builder.AddMarkupContent(236, "<span b-7oda2wa3a5>Transfer</span>");
                builder.CloseElement();
            }
            builder.OpenElement(237, "button");
            builder.AddAttribute(238, "class", "btn call-btn call-end");
            builder.AddAttribute(239, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, EndCall));
            builder.AddAttribute(240, CssScope);
            builder.AddMarkupContent(241, "<i class=\"bi bi-telephone-x-fill\" b-7oda2wa3a5></i>\n");
            builder.OpenElement(242, "span");
            builder.AddAttribute(243, CssScope);
            // The same EndCall handler serves both cancelling a call being dialled and hanging up
            // a connected one.
            builder.AddContent(244, isCallStarting ? "Iptal" : "Kapat");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            if (isCallStarting)
            {
                builder.AddMarkupContent(245, "<div class=\"call-timer mt-2 text-info\" b-7oda2wa3a5><i class=\"bi bi-telephone-outbound-fill\" b-7oda2wa3a5></i>\n<span b-7oda2wa3a5>Araniyor...</span></div>");
            }
            else
            {
                builder.OpenElement(246, "div");
                builder.AddAttribute(247, "class", "call-timer mt-2");
                builder.AddAttribute(248, CssScope);
                builder.AddMarkupContent(249, "<i class=\"bi bi-clock\" b-7oda2wa3a5></i>\n");
                builder.OpenElement(250, "span");
                builder.AddAttribute(251, CssScope);
                builder.AddContent(252, callDuration);
                builder.CloseElement();
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        if (!string.IsNullOrEmpty(statusMessage))
        {
            builder.OpenElement(253, "div");
            builder.AddAttribute(254, "class", "status-message " + statusClass);
            builder.AddAttribute(255, CssScope);
            builder.AddContent(256, statusMessage);
            builder.CloseElement();
        }
        builder.CloseElement();

        // Aktif hatlar
        var activeLines = lines.Where(l => l.State is LineState.Ringing or LineState.Connected or LineState.OnHold
            or LineState.Connecting or LineState.TransferPending).ToList();
        // The line panel lists lines that are ringing, connected, on hold, connecting or pending
        // transfer, and appears only when two or more are active; clicking an item calls
        // SwitchLine with that line's index.
        if (activeLines.Count > 1)
        {
            builder.OpenElement(257, "div");
            builder.AddAttribute(258, "class", "line-panel");
            builder.AddAttribute(259, CssScope);
            builder.AddMarkupContent(260, "<div class=\"line-panel-header\" b-7oda2wa3a5>Aktif Aramalar</div>");
            foreach (var line in activeLines)
            {
                // idx is copied to a local so each click lambda captures its own line's index.
                var idx = line.Index;
                // The item for SipService.ActiveLineIndex gets the extra active class; any state
                // outside the five listed maps to the idle class.
                var isActiveLine = idx == SipService.ActiveLineIndex;
                var stateClass = line.State switch
                {
                    LineState.Ringing => "line-ringing",
                    LineState.Connected => "line-connected",
                    LineState.OnHold => "line-hold",
                    LineState.Connecting => "line-connecting",
                    LineState.TransferPending => "line-transfer",
                    _ => "line-idle"
                };
                builder.OpenElement(261, "button");
                builder.AddAttribute(262, "class", "line-item " + stateClass + " " + (isActiveLine ? "line-active" : ""));
                builder.AddAttribute(263, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SwitchLine(idx)));
                builder.AddAttribute(264, "title", line.RemoteParty ?? "...");
                builder.AddAttribute(265, CssScope);
                builder.OpenElement(266, "span");
                builder.AddAttribute(267, "class", "line-remote");
                builder.AddAttribute(268, CssScope);
                builder.AddContent(269, line.RemoteParty ?? "...");
                builder.CloseElement();
                if (line.State == LineState.OnHold)
                {
                    builder.AddMarkupContent(270, "<span class=\"line-status-badge\" b-7oda2wa3a5>Beklemede</span>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(271, "\n\n");

        // Yan panel sekmeleri
        builder.OpenElement(272, "div");
        builder.AddAttribute(273, "class", "side-panel");
        builder.AddAttribute(274, CssScope);
        builder.OpenElement(275, "ul");
        builder.AddAttribute(276, "class", "nav nav-tabs nav-tabs-sm");
        builder.AddAttribute(277, CssScope);
        builder.OpenElement(278, "li");
        builder.AddAttribute(279, "class", "nav-item");
        builder.AddAttribute(280, CssScope);
        builder.OpenElement(281, "button");
        builder.AddAttribute(282, "class", "nav-link " + (sideTab == "contacts" ? "active" : ""));
        // Tab buttons only change sideTab; the event callback re-renders the page, which swaps
        // which panel is displayed.
        builder.AddAttribute(283, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { sideTab = "contacts"; }));
        builder.AddAttribute(284, CssScope);
        builder.AddMarkupContent(285, "<i class=\"bi bi-person-vcard-fill me-1\" b-7oda2wa3a5></i>Rehber\n");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(286, "\n");
        builder.OpenElement(287, "li");
        builder.AddAttribute(288, "class", "nav-item");
        builder.AddAttribute(289, CssScope);
        builder.OpenElement(290, "button");
        builder.AddAttribute(291, "class", "nav-link " + (sideTab == "tasks" ? "active" : ""));
        builder.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { sideTab = "tasks"; }));
        builder.AddAttribute(293, CssScope);
        builder.AddMarkupContent(294, "<i class=\"bi bi-clipboard-check me-1\" b-7oda2wa3a5></i>Gorevler\n");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(295, "\n");
        builder.OpenElement(296, "li");
        builder.AddAttribute(297, "class", "nav-item");
        builder.AddAttribute(298, CssScope);
        builder.OpenElement(299, "button");
        builder.AddAttribute(300, "class", "nav-link " + (sideTab == "history" ? "active" : ""));
        builder.AddAttribute(301, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { sideTab = "history"; }));
        builder.AddAttribute(302, CssScope);
        builder.AddMarkupContent(303, "<i class=\"bi bi-clock-history me-1\" b-7oda2wa3a5></i>Gecmis\n");
        builder.CloseElement();
        builder.CloseElement();
        // The notes tab appears only after StartCall has set showNotesPanel; its badge shows the
        // note length in characters, e.g. 42 for a 42-character note.
        if (showNotesPanel)
        {
            builder.OpenElement(304, "li");
            builder.AddAttribute(305, "class", "nav-item");
            builder.AddAttribute(306, CssScope);
            builder.OpenElement(307, "button");
            builder.AddAttribute(308, "class", "nav-link " + (sideTab == "notes" ? "active" : ""));
            builder.AddAttribute(309, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { sideTab = "notes"; }));
            builder.AddAttribute(310, CssScope);
            builder.AddMarkupContent(311, "<i class=\"bi bi-journal-text me-1\" b-7oda2wa3a5></i>Notlar\n");
            if (!string.IsNullOrWhiteSpace(callNotes))
            {
                builder.OpenElement(312, "span");
                builder.AddAttribute(313, "class", "badge bg-primary rounded-pill ms-1");
                builder.AddAttribute(314, "style", "font-size:0.6rem;");
                builder.AddAttribute(315, CssScope);
                builder.AddContent(316, callNotes.Length);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(317, "\n");

        // Yan panel icerigi
        builder.OpenElement(318, "div");
        builder.AddAttribute(319, "class", "side-panel-body");
        builder.AddAttribute(320, CssScope);
        builder.OpenElement(321, "div");
        // All panels stay in the render tree and are hidden with display:none, so switching tabs
        // keeps each child component and its state instead of recreating it.
        builder.AddAttribute(322, "style", "display: " + (sideTab == "tasks" ? "block" : "none"));
        builder.AddAttribute(323, CssScope);
        builder.OpenComponent<TasksPanel>(324);
        builder.AddComponentParameter(325, "OnCallRequested", EventCallback.Factory.Create<string>(this, HandleCallFromContact));
        // TasksPanel reports the call id of the callback it started, or null;
        // RevertCallbackIfUnansweredAsync uses it when that call ends unanswered.
        builder.AddComponentParameter(326, "OnActiveCallbackChanged", EventCallback.Factory.Create<int?>(this, id => { _activeCallbackCallId = id; }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(327, "\n");
        builder.OpenElement(328, "div");
        builder.AddAttribute(329, "style", "display: " + (sideTab == "contacts" ? "block" : "none"));
        builder.AddAttribute(330, CssScope);
        builder.OpenComponent<ContactsPanel>(331);
        builder.AddComponentParameter(332, "OnCallRequested", EventCallback.Factory.Create<string>(this, HandleCallFromContact));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(334, "\n");
        builder.OpenElement(335, "div");
        builder.AddAttribute(336, "style", "display: " + (sideTab == "history" ? "block" : "none"));
        builder.AddAttribute(337, CssScope);
        builder.OpenComponent<HistoryPanel>(338);
        builder.CloseComponent();
        builder.CloseElement();
        if (showNotesPanel)
        {
            builder.OpenElement(339, "div");
            builder.AddAttribute(340, "style", "display: " + (sideTab == "notes" ? "block" : "none"));
            builder.AddAttribute(341, CssScope);
            builder.OpenElement(342, "div");
            builder.AddAttribute(343, "class", "notes-panel-inline");
            builder.AddAttribute(344, CssScope);
            builder.OpenElement(345, "textarea");
            builder.AddAttribute(346, "class", "notes-textarea");
            builder.AddAttribute(347, "placeholder", "Cagri ile ilgili notlarinizi buraya yazin...");
            builder.AddAttribute(348, "value", BindConverter.FormatValue(callNotes));
            // This binder also calls OnNotesChanged, so each keystroke both updates callNotes and
            // restarts the debounce for the local save.
            builder.AddAttribute(349, "oninput", EventCallback.Factory.CreateBinder(this, value =>
            {
                callNotes = value ?? "";
                OnNotesChanged();
            }, callNotes));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(350, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(351, "\n");
            builder.OpenElement(352, "div");
            builder.AddAttribute(353, "class", "notes-panel-footer");
            builder.AddAttribute(354, CssScope);
            builder.OpenElement(355, "span");
            builder.AddAttribute(356, "class", "text-muted");
            builder.AddAttribute(357, "style", "font-size: 0.65rem;");
            builder.AddAttribute(358, CssScope);
            if (!string.IsNullOrEmpty(callNotes))
            {
                builder.AddContent(359, $"{callNotes.Length} karakter");
            }
            builder.CloseElement();
            builder.AddMarkupContent(360, "\n");
            builder.OpenElement(361, "button");
            builder.AddAttribute(362, "class", "btn btn-sm btn-primary notes-save-btn");
            builder.AddAttribute(363, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveNotesToServer));
            // Save is disabled while a save runs and for blank notes; SaveNotesToServer also
            // returns early when no call uid is known.
            builder.AddAttribute(364, "disabled", isNotesSaving || string.IsNullOrWhiteSpace(callNotes));
            builder.AddAttribute(365, CssScope);
            if (isNotesSaving)
            {
                builder.AddMarkupContent(366, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\" b-7oda2wa3a5></span>");
            }
            else if (isNotesSavedToServer)
            {
                builder.AddMarkupContent(367, "<i class=\"bi bi-check-circle-fill me-1\" b-7oda2wa3a5></i>");
            }
            else
            {
                builder.AddMarkupContent(368, "<i class=\"bi bi-cloud-upload me-1\" b-7oda2wa3a5></i>");
            }
            builder.OpenElement(369, "span");
            builder.AddAttribute(370, CssScope);
            // The button reads as saved only until the next edit, because OnNotesChanged clears
            // isNotesSavedToServer.
            builder.AddContent(371, isNotesSavedToServer ? "Kaydedildi" : "Kaydet");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Rehberden secim penceresi
        if (showContactPicker)
        {
            // Clicking the backdrop closes the picker, just as the close button does.
            builder.OpenElement(372, "div");
            builder.AddAttribute(373, "class", "contact-picker-backdrop");
            builder.AddAttribute(374, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseContactPicker));
            builder.AddAttribute(375, CssScope);
            builder.CloseElement();
            builder.AddMarkupContent(376, "\n");
            builder.OpenElement(377, "div");
            builder.AddAttribute(378, "class", "contact-picker");
            builder.AddAttribute(379, CssScope);
            builder.OpenElement(380, "div");
            builder.AddAttribute(381, "class", "contact-picker-header");
            builder.AddAttribute(382, CssScope);
            builder.AddMarkupContent(383, "<h6 class=\"mb-0\" b-7oda2wa3a5><i class=\"bi bi-person-vcard-fill me-2\" b-7oda2wa3a5></i>Rehberden Sec</h6>\n");
            builder.OpenElement(384, "button");
            builder.AddAttribute(385, "class", "btn btn-sm btn-link");
            builder.AddAttribute(386, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseContactPicker));
            builder.AddAttribute(387, CssScope);
            builder.AddMarkupContent(388, "<i class=\"bi bi-x-lg\" b-7oda2wa3a5></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(389, "\n");
            builder.OpenElement(390, "div");
            builder.AddAttribute(391, "class", "contact-picker-search");
            builder.AddAttribute(392, CssScope);
            builder.OpenElement(393, "input");
            builder.AddAttribute(394, "type", "text");
            builder.AddAttribute(395, "class", "form-control form-control-sm");
            builder.AddAttribute(396, "placeholder", "Ara...");
            // The binder runs on input and SearchContacts on keyup, and input fires before keyup,
            // so the search already sees the typed text.
            builder.AddAttribute(397, "onkeyup", EventCallback.Factory.Create<KeyboardEventArgs>(this, SearchContacts));
            builder.AddAttribute(398, "value", BindConverter.FormatValue(contactSearch));
            builder.AddAttribute(399, "oninput", EventCallback.Factory.CreateBinder(this, value => contactSearch = value ?? "", contactSearch));
            builder.SetUpdatesAttributeName("value");
            builder.AddAttribute(400, CssScope);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(401, "\n");
            builder.OpenElement(402, "div");
            builder.AddAttribute(403, "class", "contact-picker-list");
            builder.AddAttribute(404, CssScope);
            // A null list shows a spinner and an empty list shows the no-results text.
            if (contactResults == null)
            {
                builder.AddMarkupContent(405, "<div class=\"text-center text-muted py-3\" b-7oda2wa3a5><div class=\"spinner-border spinner-border-sm\" role=\"status\" b-7oda2wa3a5></div></div>");
            }
            else if (contactResults.Count == 0)
            {
                builder.AddMarkupContent(406, "<div class=\"text-center text-muted py-3 small\" b-7oda2wa3a5>Sonuc bulunamadi</div>");
            }
            else
            {
                foreach (var contact in contactResults)
                {
                    builder.OpenElement(407, "button");
                    builder.AddAttribute(408, "class", "contact-pick-item");
                    builder.AddAttribute(409, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => PickContact(contact)));
                    builder.AddAttribute(410, CssScope);
                    builder.OpenElement(411, "div");
                    builder.AddAttribute(412, "class", "d-flex align-items-center gap-2");
                    builder.AddAttribute(413, CssScope);
                    builder.AddMarkupContent(414, "<i class=\"bi bi-person-circle text-muted\" b-7oda2wa3a5></i>\n");
                    builder.OpenElement(415, "div");
                    builder.AddAttribute(416, CssScope);
                    builder.OpenElement(417, "div");
                    builder.AddAttribute(418, "class", "fw-medium small");
                    builder.AddAttribute(419, CssScope);
                    builder.AddContent(420, contact.FullName);
                    builder.CloseElement();
                    builder.AddMarkupContent(421, "\n");
                    builder.OpenElement(422, "div");
                    builder.AddAttribute(423, "class", "text-muted");
                    builder.AddAttribute(424, "style", "font-size:0.75rem;");
                    builder.AddAttribute(425, CssScope);
                    builder.AddContent(426, contact.PhoneNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
        }

        // TransferDialog is always in the tree; its visibility comes only from showTransferDialog,
        // set by OpenTransfer and cleared by closing or by HandleTransferred.
        builder.OpenComponent<TransferDialog>(427);
        builder.AddComponentParameter(428, "IsVisible", showTransferDialog);
        builder.AddComponentParameter(429, "OnClosed", EventCallback.Factory.Create(this, CloseTransferDialog));
        builder.AddComponentParameter(430, "OnTransferred", EventCallback.Factory.Create<bool>(this, HandleTransferred));
        builder.CloseComponent();
    }

    /// <summary>The popup's Accept, Contacts and the dashboard open /dialer?number=...; the number goes into the field.</summary>
    protected override void OnParametersSet()
    {
        // Runs on each parameter update, so navigating here with a new number replaces the field,
        // while an empty or missing number leaves the current value untouched.
        if (!string.IsNullOrEmpty(Number)) phoneNumber = Number;
    }

    /// <summary>
    /// Startup order matters: permissions first, then the module and session checks that may end
    /// initialization early, and only then event subscriptions, the line list, the encryption key,
    /// recording settings and saved volumes. Registration runs last and is skipped when the shared
    /// SipService is already registered, so coming back to the page does not register again.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await PermService.LoadAsync();
        // Only operators may dial. Every other role gets the read-only overlay.
        isAdminRole = PermService.CustomerRoleId != CustomerRoles.Operator.Id;
        // Without the dialer module the user is sent away before any SIP handler is attached.
        if (!PermService.HasModule(AppModule.Dialer))
        {
            // "/dashboard" is a route of this page; the Dashboard page is at "/dashboard-old".
            NavigationManager.NavigateTo("/dashboard-old", replace: false);
            return;
        }

        // Oturum aktiflik kontrolu
        if (!await AuthService.IsCurrentSessionActiveAsync())
        {
            // An inactive session stops initialization here: no SIP events are attached and no
            // registration is attempted, the page only shows the warning.
            sipStatusText = "Oturum kapatildi";
            statusMessage = "Bu oturum artik aktif degil. Lutfen tekrar giris yapin.";
            statusClass = "text-warning";
            return;
        }

        // Handlers are attached before anything can start registration, so the registered or
        // failed event triggered by InitializeSip reaches this page; DisposeAsync detaches the
        // same seven.
        SipService.OnRegistered += HandleSipRegistered;
        SipService.OnRegistrationFailed += HandleSipRegistrationFailed;
        SipService.OnCallAnswered += HandleCallAnswered;
        SipService.OnCallEnded += HandleCallEnded;
        SipService.OnCallFailed += HandleCallFailed;
        SipService.OnLineChanged += HandleLineChanged;
        SipService.OnMuteChanged += HandleMuteChanged;

        // Initial snapshot of the lines; later handlers refresh it.
        lines = await SipService.GetLinesAsync();

        // Encryption key'i yapilandirmadan al
        var encKey = Configuration["Encryption:Key"];
        // SetEncryptionKey is called only when a key is configured.
        if (!string.IsNullOrEmpty(encKey))
            SipService.SetEncryptionKey(encKey);

        // Server ayarlarini cek (recording, upload targets)
        try
        {
            // GetFromJsonAsync throws on a non-success status, so any failure, including bad JSON,
            // leaves auto-recording off and shows no storage warning; a null body also means off.
            var uploadTargets = await Http.GetFromJsonAsync<RecordingUploadTargetsDto>("api/recordings/upload-targets");
            _autoRecordEnabled = uploadTargets?.AutoRecordCalls ?? false;

            // Depolama uyarisi
            if (uploadTargets != null && !uploadTargets.UploadToPlatform && !uploadTargets.UploadToCustomerStorage)
            {
                _storageWarning = "Depolama ayari yapilmamis! Ses kayitlari sadece bu bilgisayarda kalacak.";
            }
        }
        catch
        {
            _autoRecordEnabled = false;
        }

        // Ses seviyelerini yukle
        var savedMicVol = await Storage.GetAsync("audio_mic_volume");
        var savedSpkVol = await Storage.GetAsync("audio_spk_volume");
        // Saved values are whole percentages stored as strings, so "80" becomes 0.8f; a missing or
        // unparsable value leaves the service's current volume.
        if (savedMicVol != null && int.TryParse(savedMicVol, out var micPercent))
            SipService.SetMicrophoneVolume(micPercent / 100f);
        if (savedSpkVol != null && int.TryParse(savedSpkVol, out var speakerPercent))
            SipService.SetSpeakerVolume(speakerPercent / 100f);

        // SIP zaten register olmussa tekrar init etme
        if (SipService.IsRegistered)
        {
            // An already registered service is reused as is, so no cache read, API request or
            // registration happens.
            sipStatusText = "SIP Kayitli";
            return;
        }

        await InitializeSip();
    }

    /// <summary>
    /// Finds connection details and starts registration. The cache is read first unless any
    /// failover option is set; the API is then asked, and its answer overrides and rewrites the
    /// cache. If both give nothing it reports no gateway and returns false. True means only that
    /// SipService.InitializeAsync returned without throwing; the registration result arrives later
    /// through HandleSipRegistered or HandleSipRegistrationFailed.
    /// </summary>
    private async Task<bool> InitializeSip(bool forceApi = false, int? excludeLineId = null, bool forceNewLine = false)
    {
        try
        {
            SipConnectionInfoDto? sipInfo = null;

            // 1. Dosyadan oku (offline oldugunda tek kaynak) - opsiyonel gateway/failover secimlerinde atla
            if (!forceApi && excludeLineId == null && !forceNewLine && File.Exists(SipCachePath))
            {
                // A missing, unreadable or malformed cache is ignored; sipInfo stays null and only
                // the API result can supply a connection.
                try
                {
                    var json = await File.ReadAllTextAsync(SipCachePath);
                    sipInfo = System.Text.Json.JsonSerializer.Deserialize<SipConnectionInfoDto>(json);
                }
                catch { }
            }

            // Mevcut gateway listesini guncelle (UI dropdown icin)
            try
            {
                // The gateway list refresh stands on its own: on an exception or a non-success
                // status the previous list is kept.
                var gwResp = await Http.GetAsync("api/sipaccounts/my/gateways");
                if (gwResp.IsSuccessStatusCode)
                {
                    var gateways = await gwResp.Content.ReadFromJsonAsync<List<SipGatewaySummaryDto>>();
                    _gateways = gateways ?? new List<SipGatewaySummaryDto>();
                }
            }
            catch { }

            // 2. API'den hat isteniyor
            try
            {
                sipStatusText = "API'den hat isteniyor...";
                // Rendering here shows the progress text before the request returns.
                StateHasChanged();

                // Secili gateway + opsiyonel failover/yeni kanal query parametreleri
                var queryParams = new List<string>();
                if (_selectedGatewayId > 0) queryParams.Add($"gatewayId={_selectedGatewayId}");
                if (excludeLineId != null) queryParams.Add($"excludeLineId={excludeLineId}");
                if (forceNewLine) queryParams.Add("forceNewLine=true");
                var qs = queryParams.Count > 0 ? "?" + string.Join("&", queryParams) : "";

                var response = await Http.GetAsync($"api/sipaccounts/my/connection{qs}");
                if (response.IsSuccessStatusCode)
                {
                    var apiInfo = await response.Content.ReadFromJsonAsync<SipConnectionInfoDto>();
                    if (apiInfo != null)
                    {
                        sipInfo = apiInfo;
                        // The selection becomes the account id of the returned connection, so
                        // later requests ask for the same gateway.
                        _selectedGatewayId = sipInfo.SipAccountId;
                        // Dosyaya kaydet (offline destek)
                        var dir = Path.GetDirectoryName(SipCachePath)!;
                        // The cache folder is created on first use so the write below does not
                        // fail on a fresh machine.
                        if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                        await File.WriteAllTextAsync(SipCachePath, System.Text.Json.JsonSerializer.Serialize(sipInfo));
                    }
                }
                else
                {
                    Console.WriteLine($"[Dialer] API hat istegi basarisiz: {response.StatusCode}");
                    // The response body is read and logged only for forced requests; other
                    // failures log just the status code.
                    if (forceApi)
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        Console.WriteLine($"[Dialer] API hat istegi hata detayi: {error}");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[Dialer] API erisim hatasi: {ex.Message}");
            }

            // Reached only when neither the cache nor the API supplied a connection; a failed API
            // call with a usable cache still continues with the cached data.
            if (sipInfo == null)
            {
                sipStatusText = "SIP Yok";
                statusMessage = "Gateway tanimli degil. Portal SIP Ayarlarindan ekleyin.";
                statusClass = "text-warning";
                return false;
            }

            _activeSipInfo = sipInfo;
            // Fills the selection only when nothing was chosen yet, e.g. when the connection came
            // from the cache alone.
            if (_selectedGatewayId == 0) _selectedGatewayId = sipInfo.SipAccountId;

            // Shows the user name and the part of SipUri after the last '@'; for "sip:user@host"
            // that is "host", and a URI without '@' is shown whole.
            sipStatusText = $"Kayit olunuyor... ({sipInfo.AuthUsername}@{sipInfo.SipUri?.Split('@').LastOrDefault()})";
            statusMessage = $"Transport: {sipInfo.Transport}, Kanal: {sipInfo.ChannelNumber}";
            StateHasChanged();

            Console.WriteLine($"[Dialer] SIP register baslatiliyor: {sipInfo.AuthUsername} -> {sipInfo.SipUri} (Transport={sipInfo.Transport})");
            await SipService.InitializeAsync(sipInfo);
            return true;
        }
        catch (Exception ex)
        {
            // Catches failures from the cache write and from InitializeAsync; the message goes to
            // the status line and the full exception to the diagnostic log.
            sipStatusText = "SIP Hata";
            statusMessage = $"SIP baglanti hatasi: {ex.Message}";
            statusClass = "text-danger";
            DiagLog($"InitializeSip HATA: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Parses the chosen id; an unparsable value or the already selected id does nothing. The call
    /// check stops a switch that reaches the handler while a call is active.
    /// </summary>
    private async Task OnGatewayChanged(ChangeEventArgs e)
    {
        if (!int.TryParse(e.Value?.ToString(), out var newId) || newId == _selectedGatewayId) return;
        if (IsCallActive)
        {
            Toast.ShowWarning("Aktif arama sirasinda gateway degistirilemez.");
            return;
        }

        // _isSwitchingGateway keeps the select disabled until the finally block clears it, also
        // after errors.
        _isSwitchingGateway = true;
        _selectedGatewayId = newId;
        sipStatusText = "Gateway degistiriliyor...";
        StateHasChanged();

        try
        {
            // Eski client'i kapat ve yenisini yeni gateway ile baslat
            await SipService.DisposeAsync();
            // The seven handlers are attached again right after disposal and before InitializeSip
            // starts the new registration, matching the set attached in OnInitializedAsync.
            SipService.OnRegistered += HandleSipRegistered;
            SipService.OnRegistrationFailed += HandleSipRegistrationFailed;
            SipService.OnCallAnswered += HandleCallAnswered;
            SipService.OnCallEnded += HandleCallEnded;
            SipService.OnCallFailed += HandleCallFailed;
            SipService.OnLineChanged += HandleLineChanged;
            SipService.OnMuteChanged += HandleMuteChanged;
            // The API is asked with the new gatewayId; when it answers, its account id, not newId,
            // ends up in _selectedGatewayId.
            await InitializeSip();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Gateway degistirme hatasi: " + ex.Message);
        }
        finally
        {
            _isSwitchingGateway = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Clears the status line and reports a healthy registration to the hub with the active
    /// connection's display name, URI and transport, defaulting to UDP when none is known;
    /// InvokeAsync brings the render back to the component's dispatcher since the event may be
    /// raised elsewhere.
    /// </summary>
    private async Task HandleSipRegistered()
    {
        sipStatusText = "SIP Kayitli";
        statusMessage = "";

        // Heartbeat: SIP kayit basariladi
        await HubService.UpdateGatewayHealthAsync(new GatewayHealthUpdate
        {
            IsRegistered = true,
            GatewayName = _activeSipInfo?.DisplayName,
            SipServer = _activeSipInfo?.SipUri,
            Transport = _activeSipInfo?.Transport ?? "UDP"
        });

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Shows the error in the status line and reports the failed registration with the same fields
    /// plus the error text, then re-renders through InvokeAsync.
    /// </summary>
    private async Task HandleSipRegistrationFailed(string error)
    {
        sipStatusText = "SIP Hata";
        statusMessage = $"SIP kayit hatasi: {error}";
        statusClass = "text-danger";

        // Heartbeat: SIP kayit basarisiz
        await HubService.UpdateGatewayHealthAsync(new GatewayHealthUpdate
        {
            IsRegistered = false,
            GatewayName = _activeSipInfo?.DisplayName,
            SipServer = _activeSipInfo?.SipUri,
            Transport = _activeSipInfo?.Transport ?? "UDP",
            ErrorMessage = error
        });

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Server-controlled auto-record flag, storage warning and the read-only role flag; all three
    /// are set only in OnInitializedAsync.
    /// </summary>
    private bool _autoRecordEnabled;
    private string? _storageWarning;
    private bool isAdminRole;

    /// <summary>
    /// Runs on the dispatcher and switches the page to the connected state: clears the dialling and
    /// end flags, marks the call answered so a callback is not reverted, refreshes lines, starts
    /// auto-recording when enabled and not already recording, reports the answer to CallSync when a
    /// call uid exists, and restarts the duration timer.
    /// </summary>
    private async Task HandleCallAnswered()
    {
        await InvokeAsync(async () =>
        {
            isCallStarting = false;
            _callEndedLocally = false;
            _callEndProcessing = false;
            _callAnswered = true; // Callback aninda revert edilmeyecek

            lines = (await SipService.GetLinesAsync()).ToList();
            var connectedLine = lines.FirstOrDefault(l => l.State == LineState.Connected);
            // Numara bos ise dogrudan hat bilgisinden guncelle
            if (string.IsNullOrEmpty(phoneNumber) && connectedLine != null)
            {
                // When the number field is empty, the first connected line's remote party fills
                // it, so the status text and recording name a number.
                phoneNumber = connectedLine.RemoteParty ?? "";
            }
            statusMessage = $"{phoneNumber} ile gorusme baslatildi";
            statusClass = "text-success";

            // Otomatik kayit
            if (_autoRecordEnabled && !SipService.IsRecording)
            {
                try
                {
                    // The recording is tagged with the current call uid, which may be null, and
                    // the number; a failure only shows a toast and the call goes on.
                    await SipService.StartRecordingAsync(null, currentCallUid, phoneNumber);
                    Toast.ShowInfo("Otomatik kayit baslatildi");
                }
                catch (Exception ex)
                {
                    Toast.ShowError("Otomatik kayit baslatilamadi: " + ex.Message);
                }
            }

            // Cevaplandi olarak senkronize et
            if (currentCallUid != null)
            {
                // Sync errors are swallowed so the answer flow is not interrupted.
                try { await CallSync.AnswerCallAsync(currentCallUid.Value, currentCallId); } catch { }
            }

            callStartTime = DateTime.Now;
            // A second answered line restarts the one timer instead of leaving the first running.
            StopTimer();
            // Elapsed fires on a thread-pool thread; it only formats the time and asks for a
            // render through InvokeAsync. Example: 75 seconds after the answer the display reads
            // 01:15.
            callTimer = new System.Timers.Timer(1000);
            callTimer.Elapsed += (_, _) =>
            {
                var elapsed = DateTime.Now - callStartTime;
                callDuration = elapsed.ToString(@"mm\:ss");
                InvokeAsync(StateHasChanged);
            };
            callTimer.Start();
            StateHasChanged();
        });
    }

    // Arama aktif mi - local dusure veya SIP aktif
    private bool IsCallActive => !_callEndedLocally && (SipService.IsInCall || isCallStarting);

    /// <summary>
    /// Appends a timestamped line, e.g. "[14:03:07.512] msg", to a log file under local application
    /// data; any failure to write is swallowed, so logging cannot break the call flow. The file is
    /// opened for each line.
    /// </summary>
    private static void DiagLog(string msg)
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CybeNor", "dialer-debug.log");
            var line = $"[{DateTime.Now:HH:mm:ss.fff}] {msg}{Environment.NewLine}";
            File.AppendAllText(path, line);
        }
        catch { }
    }

    /// <summary>
    /// Stops the recording and returns the path to report with the call, or null when nothing was
    /// recording. The expected .enc path is derived from the started path before stopping, so it is
    /// known whatever LastRecordingPath holds afterwards. The 15-second delay only triggers a log
    /// line; the method still waits for the stop to finish before resolving the path.
    /// </summary>
    private async Task<string?> StopRecordingForSyncAsync(string source, bool wasRecording)
    {
        if (!wasRecording)
            return null;

        var startedPath = SipService.LastRecordingPath;
        var expectedEncryptedPath = GetExpectedEncryptedRecordingPath(startedPath);
        DiagLog($"{source}: StopRecordingAsync cagriliyor. StartedPath={startedPath}");

        // Task.Run runs the stop on the thread pool rather than on the caller's context.
        var stopTask = Task.Run(async () => await SipService.StopRecordingAsync());
        var slowNoticeTask = Task.Delay(RecordingStopSlowLogThreshold);
        var completedTask = await Task.WhenAny(stopTask, slowNoticeTask);

        if (completedTask != stopTask)
        {
            DiagLog($"{source}: StopRecordingAsync 15sn'den uzun surdu; kayit final olmadan backend'e bos/gecici path gonderilmeyecek.");
        }

        // Awaiting stopTask waits for completion and rethrows any exception from the stop to the
        // caller's catch block.
        var stopped = await stopTask;
        // The path is resolved even when the stop reported failure.
        var finalPath = ResolveFinalRecordingPath(startedPath, expectedEncryptedPath);
        DiagLog($"{source}: StopRecordingAsync tamamlandi. Success={stopped}, FinalPath={finalPath}");

        return finalPath;
    }

    /// <summary>
    /// Example: "rec/a.wav" gives "rec/a.enc"; "rec/a.ENC" is returned unchanged because the
    /// extension check ignores case; null or blank input gives null.
    /// </summary>
    private static string? GetExpectedEncryptedRecordingPath(string? startedPath)
    {
        if (string.IsNullOrWhiteSpace(startedPath))
            return null;

        return string.Equals(Path.GetExtension(startedPath), ".enc", StringComparison.OrdinalIgnoreCase)
            ? startedPath
            : Path.ChangeExtension(startedPath, ".enc");
    }

    /// <summary>
    /// Prefers, in order, the encrypted file, the service's current LastRecordingPath, then the
    /// started path, each only when the file exists. If none exists it still returns
    /// LastRecordingPath or the started path, possibly null, so the last known name is reported.
    /// </summary>
    private string? ResolveFinalRecordingPath(string? startedPath, string? expectedEncryptedPath)
    {
        if (!string.IsNullOrWhiteSpace(expectedEncryptedPath) && File.Exists(expectedEncryptedPath))
            return expectedEncryptedPath;

        var lastRecordingPath = SipService.LastRecordingPath;
        if (!string.IsNullOrWhiteSpace(lastRecordingPath) && File.Exists(lastRecordingPath))
            return lastRecordingPath;

        if (!string.IsNullOrWhiteSpace(startedPath) && File.Exists(startedPath))
            return startedPath;

        return lastRecordingPath ?? startedPath;
    }

    /// <summary>
    /// Handles the SIP service's call-ended event. On the dispatcher it drops overlapping ends
    /// through _callEndProcessing, resets the timer and UI, refreshes lines, saves notes locally,
    /// takes and clears the call ids and reports AfterCallWork. If there is a call record or a
    /// recording, a background task stops the recording and closes the CallSync record;
    /// _callEndProcessing is cleared when that work finishes or right away when there is nothing to
    /// do.
    /// </summary>
    private async Task HandleCallEnded()
    {
        DiagLog("HandleCallEnded CAGIRILDI");

        await InvokeAsync(async () =>
        {
            DiagLog($"InvokeAsync icinde. _callEndProcessing={_callEndProcessing}");

            // An end event arriving while EndCall's work or an earlier end is still being
            // processed returns here without touching the UI.
            if (_callEndProcessing) return;
            _callEndProcessing = true;
            _callEndedLocally = true;

            // Local state
            StopTimer();
            isCallStarting = false;
            statusMessage = "Arama sonlandirildi";
            statusClass = "text-muted";
            callDuration = "00:00";
            // Rendering now shows the ended state before the slower line refresh, note save and
            // sync steps.
            StateHasChanged();
            DiagLog($"UI sifirlandi. IsCallActive={IsCallActive}, IsInCall={SipService.IsInCall}");

            // Hatlari sifirla
            lines = (await SipService.GetLinesAsync()).ToList();

            // Not sync'i durdur ve son notu kaydet
            StopNotesTimer();
            // The last note is saved locally only when there is a call uid and a non-blank note.
            if (currentCallUid != null && !string.IsNullOrWhiteSpace(callNotes))
            {
                try { await CallSync.SaveNotesLocalAsync(currentCallUid.Value, callNotes); } catch { }
            }

            // Arama sonu verilerini hemen field'lardan al ve temizle
            var endCallUid = currentCallUid;
            var endCallId = currentCallId;
            // IsRecording is read before any stop so the background task knows whether a recording
            // must be finalised.
            var wasRecording = SipService.IsRecording;
            currentCallId = null;
            currentCallUid = null;

            // The processing text is set here so the background task can recognise it and replace
            // it when done.
            if (wasRecording)
            {
                statusMessage = "Ses kaydi isleniyor...";
                statusClass = "text-info";
                StateHasChanged();
            }

            // Backend'e durum bildir
            try { await HubService.UpdateStatusAsync(AgentStatuses.AfterCallWork.Id); }
            catch (Exception hubEx) { DiagLog($"HubService hatasi: {hubEx.Message}"); }

            DiagLog($"HandleCallEnded: endCallUid={endCallUid}, endCallId={endCallId}, wasRecording={wasRecording}");

            // Kaydi durdur, sonra EndCallAsync ile API'ye bildir (kayit dosya yolu ile)
            // An incoming call has no call record, but a recording it started must still be finalised.
            if (endCallUid != null || wasRecording)
            {
                // Fire-and-forget: the dispatcher is released while the recording is stopped and
                // synced, and UI updates from inside go back through InvokeAsync.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        DiagLog("HandleCallEnded Task.Run BASLADI");

                        // Kayit durdurma - 15. saniyeden sonra gecici path'i backend'e gondermemek icin beklenir
                        var recPath = await StopRecordingForSyncAsync("HandleCallEnded", wasRecording);

                        DiagLog($"HandleCallEnded: EndCallAsync cagriliyor. uid={endCallUid}, recPath={recPath}");
                        // With a recording but no call uid, the recording is stopped but no
                        // CallSync record is closed.
                        if (endCallUid != null)
                            await CallSync.EndCallAsync(endCallUid.Value, endCallId, recPath);
                        DiagLog("HandleCallEnded: EndCallAsync TAMAMLANDI.");

                        // Callback revert: cevaplanmayan geri arama varsa pending'e dondur
                        await RevertCallbackIfUnansweredAsync();

                        // Kayit bilgisini UI'da goster
                        await InvokeAsync(() =>
                        {
                            // The status is replaced only if it still shows the processing text,
                            // so a message set meanwhile, e.g. by a new call, is kept.
                            if (statusMessage == "Ses kaydi isleniyor...")
                            {
                                statusMessage = "Kayit tamamlandi";
                                statusClass = "text-success";
                                StateHasChanged();
                            }
                            _callEndProcessing = false;
                        });
                    }
                    catch (Exception ex)
                    {
                        DiagLog($"HandleCallEnded kayit isleme hatasi: {ex.Message}\n{ex.StackTrace}");
                        await InvokeAsync(() =>
                        {
                            statusMessage = "Kayit isleme hatasi!";
                            statusClass = "text-danger";
                            _callEndProcessing = false;
                            StateHasChanged();
                        });
                    }
                });
            }
            else
            {
                // With neither a call record nor a recording there is no background work, so the
                // guard is released at once.
                DiagLog("HandleCallEnded: endCallUid NULL — EndCallAsync CAGRILMADI!");
                _callEndProcessing = false;
            }
        });
        // Five seconds after the call ends, the agent status moves from AfterCallWork back to Available. This runs
        // even when the end was ignored as a duplicate.
        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            await HubService.UpdateStatusAsync(AgentStatuses.Available.Id);
        });
    }

    private string? _lastCallFailure;
    private bool _suppressCallFailedUi;
    private const int MaxOutboundLineAttempts = 2;

    /// <summary>
    /// Stores every failure text in _lastCallFailure for StartCall to read; while StartCall is
    /// dialling, _suppressCallFailedUi makes this return before any UI change, toast or callback
    /// revert, since StartCall may still retry on another line.
    /// </summary>
    private async Task HandleCallFailed(string error)
    {
        _lastCallFailure = error;
        if (_suppressCallFailedUi) return;

        await InvokeAsync(async () =>
        {
            // Outside of StartCall's dialling window, a failure resets the call display and
            // reverts an unanswered callback right here.
            StopTimer();
            isCallStarting = false;
            statusMessage = $"Arama basarisiz: {error}";
            statusClass = "text-danger";
            callDuration = "00:00";
            Toast.ShowError($"Arama basarisiz: {error}");
            StateHasChanged();

            // Callback cevaplanmadan reddedilirse -> pending'e dondur
            await RevertCallbackIfUnansweredAsync();
        });
    }

    /// <summary>
    /// The changed index is ignored; all lines are reloaded and the page re-renders.
    /// </summary>
    private async Task HandleLineChanged(int lineIndex)
    {
        await InvokeAsync(async () =>
        {
            lines = (await SipService.GetLinesAsync()).ToList();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Only re-renders; the mute state is read from SipService while rendering.
    /// </summary>
    private Task HandleMuteChanged(bool muted)
    {
        return InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Appends through the sanitizing setter, so the field grows during a call as well; DTMF is
    /// fire-and-forget and sent only once the call is past dialling.
    /// </summary>
    private void PressKey(string key)
    {
        phoneNumber += key;

        // DTMF - arama sirasinda tusa basildiginda sunucuya gonder
        if (IsCallActive && !isCallStarting)
        {
            _ = SipService.SendDtmfAsync(key);
        }
    }

    private void ClearNumber()
    {
        phoneNumber = "";
    }

    /// <summary>
    /// Enter starts a call only with a non-blank number and no active call; StartCall is not
    /// awaited, so its errors are handled inside it.
    /// </summary>
    private void HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(phoneNumber) && !IsCallActive)
        {
            _ = StartCall();
        }
    }

    // Arama yapildi mi? Callback cevaplanmadan biterse contact'a geri yazmak icin.
    private int? _activeCallbackCallId;
    /// <summary>
    /// Set by HandleCallAnswered and cleared by RevertCallbackIfUnansweredAsync and
    /// HandleCallFromContact.
    /// </summary>
    private bool _callAnswered;

    // Callback cevaplanmadan biterse contact'i geri pending yap.
    private async Task RevertCallbackIfUnansweredAsync()
    {
        // Posts the revert only when a callback call id is set and no answer was seen; whatever
        // happens, both fields are cleared afterwards so the next call starts without a callback.
        if (_activeCallbackCallId != null && !_callAnswered)
        {
            try
            {
                DiagLog($"Callback revert: callId={_activeCallbackCallId.Value}, cevapsiz arama");
                await Http.PostAsync($"api/calls/{_activeCallbackCallId.Value}/revert-callback", null);
            }
            catch (Exception ex) { DiagLog($"Callback revert hatasi: {ex.Message}"); }
        }
        _activeCallbackCallId = null;
        _callAnswered = false;
    }

    /// <summary>
    /// Dials the number. It checks registration, a recording still open and the session, then
    /// resets flags and notes, reports Busy and loops up to MaxOutboundLineAttempts times: each
    /// attempt opens a CallSync record, dials, and on failure marks the record missed. A busy or
    /// unavailable error on the first attempt switches to another line and retries; any other
    /// failure reports Available, reverts an unanswered callback and stops.
    /// </summary>
    private async Task StartCall()
    {
        if (string.IsNullOrWhiteSpace(phoneNumber) || !SipService.IsRegistered)
            return;

        // Onceki kayıt duruma göre işleme girmiş olabilir, bitmesini bekle
        if (SipService.IsRecording)
        {
            // While SipService still reports a recording, no new call starts and the user is asked
            // to wait.
            statusMessage = "Onceki ses kaydi isleniyor. Lutfen tamamlanmasini bekleyin.";
            statusClass = "text-warning";
            Toast.ShowWarning(statusMessage);
            StateHasChanged();
            return;
        }

        // Oturum aktiflik kontrolu
        if (!await AuthService.IsCurrentSessionActiveAsync())
        {
            isCallStarting = false;
            statusMessage = "Oturum kapatildi. Lutfen tekrar giris yapin.";
            statusClass = "text-warning";
            Toast.ShowWarning(statusMessage);
            StateHasChanged();
            return;
        }

        // Set before any await so the UI switches to the dialling state and neither the Enter key
        // nor the button can start a second call meanwhile.
        isCallStarting = true;
        _callEndProcessing = false;
        _callEndedLocally = false;

        // Yeni arama icin notlari sifirla
        callNotes = "";
        isNotesSavedToServer = false;
        // Every new call shows and selects the notes tab with an empty note.
        showNotesPanel = true;
        sideTab = "notes";

        statusMessage = $"{phoneNumber} araniyor...";
        statusClass = "text-info";

        StateHasChanged();

        // The number is copied once, so a retry dials the same number even if the field changes.
        var destination = phoneNumber;
        var attempt = 0;

        try
        {
            // Backend'e mesgul bildir
            await HubService.UpdateStatusAsync(AgentStatuses.Busy.Id);

            // Example with 2 attempts: attempt 1 fails with "486 Busy Here", 1 < 2 and the text
            // matches, so the line is switched and the loop continues; if attempt 2 fails as well,
            // 2 < 2 is false and the friendly message is shown.
            while (attempt < MaxOutboundLineAttempts)
            {
                attempt++;

                // The CallSync record is labelled with the current auth user name, or "unknown"
                // with no connection.
                var gwName = _activeSipInfo?.AuthUsername ?? "unknown";

                // Arama kaydini baslat + SIP cikis yap
                var syncResult = await CallSync.StartCallAsync(gwName, destination);
                currentCallUid = syncResult.Uid;
                currentCallId = syncResult.BackendCallId;

                // Notes panel aktif et
                notesCallUid = syncResult.Uid;
                // The notes ids stay set after the call ends, so notes saved later still attach to
                // this call.
                notesCallId = syncResult.BackendCallId;

                // Clearing the last failure and suppressing HandleCallFailed lets this loop read
                // the reason afterwards without the handler showing its own error.
                _lastCallFailure = null;
                _suppressCallFailedUi = true;
                var outboundDestination = BuildOutboundSipDestination(destination);

                var success = await SipService.MakeCallAsync(outboundDestination);

                _suppressCallFailedUi = false;
                StateHasChanged();

                if (success)
                    return;

                // A false result with no reported failure falls back to a generic reason.
                var failure = _lastCallFailure ?? "Arama baglanamiyor";

                // A failed attempt closes its CallSync record as missed before the ids are
                // cleared.
                if (currentCallUid != null)
                    await CallSync.MissCallAsync(currentCallUid.Value, currentCallId);

                currentCallId = null;
                currentCallUid = null;

                if (attempt < MaxOutboundLineAttempts && ShouldTryAnotherSipLine(failure))
                {
                    // After a successful switch the next iteration opens a new CallSync record on
                    // the new line.
                    if (await TrySwitchToAlternateSipLineAsync(failure))
                    {
                        statusMessage = $"{destination} yeni kanal uzerinden araniyor...";
                        statusClass = "text-info";
                        StateHasChanged();
                        continue;
                    }
                }

                isCallStarting = false;
                // Example: a failure containing "503" becomes the unavailable-gateway message, and
                // an unrecognised text is shown with a prefix.
                statusMessage = GetFriendlyCallFailure(failure);
                statusClass = "text-danger";
                Toast.ShowError(statusMessage);

                // Backend'e durum bildir (basarisiz arama)
                await HubService.UpdateStatusAsync(AgentStatuses.Available.Id);
                // HandleCallFailed was held back during the attempts, so its callback revert runs here.
                await RevertCallbackIfUnansweredAsync();
                return;
            }

            isCallStarting = false;
            statusMessage = "Arama baslatilamadi";
            statusClass = "text-danger";
            await HubService.UpdateStatusAsync(AgentStatuses.Available.Id);
        }
        catch (Exception ex)
        {
            // An exception, e.g. from MakeCallAsync or a hub call, must re-enable
            // HandleCallFailed's UI, so the flag is reset first.
            _suppressCallFailedUi = false;
            isCallStarting = false;
            statusMessage = $"Arama hatasi: {ex.Message}";
            statusClass = "text-danger";
            Toast.ShowError($"Arama hatasi: {ex.Message}");
            currentCallId = null;
            currentCallUid = null;
            await HubService.UpdateStatusAsync(AgentStatuses.Available.Id);
        }
    }

    /// <summary>
    /// Adds the routing prefix only when the connection enables channel routing and has a non-blank
    /// prefix. Example: a sanitized prefix "77" and the number "+123" give "77123"; "77123" is left
    /// as it is because it already starts with the prefix; without routing the number is dialled
    /// unchanged.
    /// </summary>
    private string BuildOutboundSipDestination(string displayNumber)
    {
        var prefix = _activeSipInfo?.UseChannelRoutingPrefix == true
            ? _activeSipInfo.OutboundDialPrefix
            : null;

        if (string.IsNullOrWhiteSpace(prefix))
            return displayNumber;

        var normalizedPrefix = PhoneHelper.Sanitize(prefix);
        if (string.IsNullOrWhiteSpace(normalizedPrefix) || displayNumber.StartsWith(normalizedPrefix, StringComparison.Ordinal))
            return displayNumber;

        var numberWithoutPlus = displayNumber.StartsWith("+") ? displayNumber[1..] : displayNumber;
        return normalizedPrefix + numberWithoutPlus;
    }

    /// <summary>
    /// Substring match ignoring case: any error text containing "486", "503", "Busy Here" or
    /// "Service Unavailable" qualifies for a retry on another line.
    /// </summary>
    private static bool ShouldTryAnotherSipLine(string error)
    {
        return error.Contains("Busy Here", StringComparison.OrdinalIgnoreCase)
            || error.Contains("486", StringComparison.OrdinalIgnoreCase)
            || error.Contains("Service Unavailable", StringComparison.OrdinalIgnoreCase)
            || error.Contains("503", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Uses the same substrings as ShouldTryAnotherSipLine and checks busy first, so a text
    /// containing both 486 and 503 gets the busy message.
    /// </summary>
    private static string GetFriendlyCallFailure(string error)
    {
        if (error.Contains("Busy Here", StringComparison.OrdinalIgnoreCase)
            || error.Contains("486", StringComparison.OrdinalIgnoreCase))
        {
            return "Hat mesgul veya GoIP kanali aramayi reddetti.";
        }

        if (error.Contains("Service Unavailable", StringComparison.OrdinalIgnoreCase)
            || error.Contains("503", StringComparison.OrdinalIgnoreCase))
        {
            return "Uygun GoIP kanali bulunamadi veya gateway gecici olarak musait degil.";
        }

        return "Arama basarisiz: " + error;
    }

    /// <summary>
    /// Disposes the client and re-initialises from the API, skipping the cache and asking for a new
    /// line other than the current one. Returns false when there is no connection or gateway
    /// selection, initialization fails, the same line comes back, or the new line uses the same SIP
    /// account without a routing prefix; true means the client is set up on a different line.
    /// </summary>
    private async Task<bool> TrySwitchToAlternateSipLineAsync(string reason)
    {
        var current = _activeSipInfo;
        if (current == null || _selectedGatewayId <= 0)
            return false;

        statusMessage = $"Kanal {current.ChannelNumber} mesgul, baska kanal deneniyor...";
        statusClass = "text-warning";
        StateHasChanged();

        try
        {
            await SipService.DisposeAsync();
            if (!await InitializeSip(forceApi: true, excludeLineId: current.SipLineId, forceNewLine: true) || _activeSipInfo == null)
                return false;

            // Getting the excluded line back again counts as no alternative.
            if (_activeSipInfo.SipLineId == current.SipLineId)
                return false;

            // Ayni SIP hesabi ve routing prefix yoksa baska kanala yonlendirilemez
            if (_activeSipInfo.AuthUsername == current.AuthUsername
                && !_activeSipInfo.UseChannelRoutingPrefix)
            {
                statusMessage = "Tum kanallar ayni SIP hesabinda; GoIP routing prefix ayari olmadan kanal degistirilemez.";
                statusClass = "text-warning";
                return false;
            }

            DiagLog($"Outbound failover: reason={reason}, oldLine={current.SipLineId}, newLine={_activeSipInfo.SipLineId}, prefix={_activeSipInfo.OutboundDialPrefix}");
            return true;
        }
        catch (Exception ex)
        {
            DiagLog($"Outbound failover hatasi: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The status text changes only when the service reports success; a failed hold or resume
    /// leaves the previous message.
    /// </summary>
    private async Task ToggleHold()
    {
        if (SipService.IsOnHold)
        {
            if (await SipService.UnholdAsync())
            {
                statusMessage = "Gorusme devam ediyor";
                statusClass = "text-success";
            }
            return;
        }

        if (await SipService.HoldAsync())
        {
            statusMessage = "Arama beklemede...";
            statusClass = "text-warning";
        }
    }

    /// <summary>
    /// Local hangup. Synchronously it marks the call ended, captures the ids and recording flag,
    /// clears the fields, sets _callEndProcessing so a concurrent end event is dropped, saves notes
    /// locally and shows a processing text. A background task stops the recording, hangs up, closes
    /// the CallSync record with the recording path and reverts an unanswered callback; the
    /// foreground then reports AfterCallWork, refreshes lines and schedules Available.
    /// </summary>
    private async Task EndCall()
    {
        isCallStarting = false;
        _callEndedLocally = true;
        // Arama degiskenlerini hemen al (async kesme onlesin)
        var endUid = currentCallUid;
        var endId = currentCallId;
        // Read before the recording is stopped in the background, so the final status says whether
        // a recording was finalised.
        var wasRec = SipService.IsRecording;

        StopTimer();
        StopNotesTimer();
        currentCallId = null;
        currentCallUid = null;
        // Set before the background work so an end event raised by the hangup returns early in
        // HandleCallEnded.
        _callEndProcessing = true;

        // Son notu yerel kaydet
        if (endUid != null && !string.IsNullOrWhiteSpace(callNotes))
        {
            try { await CallSync.SaveNotesLocalAsync(endUid.Value, callNotes); } catch { }
        }

        // The recording is stopped before the hangup, so the processing text appears first when
        // there is one.
        statusMessage = wasRec ? "Ses kaydi isleniyor..." : "Kapatiliyor...";
        statusClass = "text-info";
        callDuration = "00:00";
        StateHasChanged();

        // Kayit durdurma, hangup ve senkronizasyon arka planda
        _ = Task.Run(async () =>
        {
            try
            {
                var recPath = await StopRecordingForSyncAsync("EndCall", wasRec);

                DiagLog("EndCall: HangupAsync cagriliyor...");
                // The wait is capped at 10 seconds for this method only; the hangup task keeps
                // running and its result is not checked.
                var hangupTask = Task.Run(async () => await SipService.HangupAsync());
                var completedTask = await Task.WhenAny(hangupTask, Task.Delay(10000));
                if (completedTask != hangupTask)
                    DiagLog("EndCall: HangupAsync 10sn timeout! Devam ediliyor.");
                else
                    DiagLog("EndCall: HangupAsync tamamlandi.");

                DiagLog($"EndCall: endUid={endUid}, endId={endId}, recPath={recPath}");

                // A call that never got a CallSync record, e.g. one cancelled before
                // StartCallAsync returned, is only hung up.
                if (endUid != null)
                {
                    DiagLog("EndCall: CallSync.EndCallAsync cagriliyor...");
                    await CallSync.EndCallAsync(endUid.Value, endId, recPath);
                    DiagLog("EndCall: EndCallAsync TAMAMLANDI.");
                }
                else
                {
                    DiagLog("EndCall: endUid null — EndCallAsync CAGRILMADI!");
                }

                // Callback revert
                await RevertCallbackIfUnansweredAsync();

                // The final status depends only on whether a recording was running, not on whether
                // the stop or sync succeeded.
                await InvokeAsync(() =>
                {
                    statusMessage = wasRec ? "Kayit tamamlandi" : "Arama sonlandirildi";
                    statusClass = wasRec ? "text-success" : "text-muted";
                    _callEndProcessing = false;
                    StateHasChanged();
                });
            }
            catch (Exception ex)
            {
                DiagLog($"EndCall hatasi: {ex.Message}\n{ex.StackTrace}");
                await InvokeAsync(() =>
                {
                    statusMessage = "Arama sonlandirildi";
                    statusClass = "text-muted";
                    _callEndProcessing = false;
                    StateHasChanged();
                });
            }
        });

        // AfterCallWork is sent right away and Available five seconds later, matching HandleCallEnded.
        await HubService.UpdateStatusAsync(AgentStatuses.AfterCallWork.Id);
        // Lines are reloaded right away, possibly before the background hangup has finished.
        lines = (await SipService.GetLinesAsync()).ToList();
        StateHasChanged();

        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            await HubService.UpdateStatusAsync(AgentStatuses.Available.Id);
        });
    }

    private void ToggleDnd()
    {
        // The toast reads the flag after the change, so it describes the new state; auto-answer
        // below works the same way.
        SipService.SetDnd(!SipService.IsDndEnabled);
        Toast.ShowInfo(SipService.IsDndEnabled
            ? "DND aktif — gelen aramalar reddedilecek"
            : "DND kapatildi");
    }

    private void ToggleAutoAnswer()
    {
        SipService.SetAutoAnswer(!SipService.IsAutoAnswerEnabled);
        Toast.ShowInfo(SipService.IsAutoAnswerEnabled
            ? "Otomatik cevap aktif"
            : "Otomatik cevap kapatildi");
    }

    private async Task ToggleMute()
    {
        if (SipService.IsMuted)
        {
            await SipService.UnmuteAsync();
        }
        else
        {
            await SipService.MuteAsync();
        }
    }

    /// <summary>
    /// Manual toggle, reachable only when auto-record is off since the button is then enabled; a
    /// manual start tags the recording with the current call uid and number.
    /// </summary>
    private async Task ToggleRecording()
    {
        if (SipService.IsRecording)
        {
            await SipService.StopRecordingAsync();
            Toast.ShowInfo("Kayit durduruldu");
        }
        else
        {
            await SipService.StartRecordingAsync(null, currentCallUid, phoneNumber);
            Toast.ShowInfo("Kayit baslatildi");
        }
    }

    private async Task DialVoicemail()
    {
        await SipService.DialVoicemailAsync();
    }

    /// <summary>
    /// Lines are reloaded after the switch so the active highlight follows ActiveLineIndex.
    /// </summary>
    private async Task SwitchLine(int lineIndex)
    {
        await SipService.SwitchLineAsync(lineIndex);
        lines = await SipService.GetLinesAsync();
    }

    private async Task OnMicVolumeChange(ChangeEventArgs e)
    {
        // Non-numeric values are ignored; a valid value is applied as a fraction and saved as the
        // percentage string OnInitializedAsync reads back.
        if (int.TryParse(e.Value?.ToString(), out var vol))
        {
            SipService.SetMicrophoneVolume(vol / 100f);
            await Storage.SetAsync("audio_mic_volume", vol.ToString());
        }
    }

    private async Task OnSpeakerVolumeChange(ChangeEventArgs e)
    {
        if (int.TryParse(e.Value?.ToString(), out var vol))
        {
            SipService.SetSpeakerVolume(vol / 100f);
            await Storage.SetAsync("audio_spk_volume", vol.ToString());
        }
    }

    /// <summary>
    /// Does nothing when no timer exists, and leaves callTimer null so HandleCallAnswered creates a
    /// fresh one.
    /// </summary>
    private void StopTimer()
    {
        callTimer?.Stop();
        callTimer?.Dispose();
        callTimer = null;
    }

    // ---- Transfer ----
    private bool showTransferDialog;

    private void OpenTransfer() => showTransferDialog = true;
    private void CloseTransferDialog() => showTransferDialog = false;

    /// <summary>
    /// The dialog closes either way; lines are reloaded only after a successful transfer.
    /// </summary>
    private async Task HandleTransferred(bool success)
    {
        showTransferDialog = false;
        if (success)
        {
            lines = await SipService.GetLinesAsync();
        }
    }

    // ---- Tabs ----
    private string sideTab = "contacts";
    private string contactSearch = "";
    private bool showContactPicker;

    /// <summary>
    /// Null until the picker first loads, which the render shows as a spinner.
    /// </summary>
    private List<CrmContactSimpleDto>? contactResults;

    /// <summary>
    /// Connection from the last initialization; feeds the gateway badge, health reports, the
    /// outbound prefix and failover.
    /// </summary>
    private SipConnectionInfoDto? _activeSipInfo;
    /// <summary>
    /// Zero means nothing chosen, and the API is then asked without gatewayId.
    /// </summary>
    private int _selectedGatewayId;
    private bool _isSwitchingGateway;

    /// <summary>
    /// Called by the tasks and contacts panels. It renders the new number and yields so that render
    /// can happen, then starts the call if the sanitized number is not empty.
    /// </summary>
    private async Task HandleCallFromContact(string number)
    {
        phoneNumber = number;
        _callAnswered = false; // Yeni arama — onceki callback'ten bagimsiz baslar
        await InvokeAsync(StateHasChanged);
        await Task.Yield();
        if (!string.IsNullOrEmpty(phoneNumber))
        {
            await StartCall();
        }
    }

    private async Task OpenContactPicker()
    {
        showContactPicker = true;
        contactSearch = "";
        // Favourites are shown first; only when there are none does the picker load all contacts.
        contactResults = await CrmContactService.GetFavoritesAsync();
        if (contactResults.Count == 0)
        {
            // Favori yoksa tum kayitlari goster
            contactResults = await CrmContactService.GetAllAsync(null);
        }
    }

    private void CloseContactPicker()
    {
        showContactPicker = false;
    }

    /// <summary>
    /// A blank search goes back to favourites alone, without the fallback to all contacts that
    /// opening the picker uses.
    /// </summary>
    private async Task SearchContacts()
    {
        if (string.IsNullOrWhiteSpace(contactSearch))
            contactResults = await CrmContactService.GetFavoritesAsync();
        else
            contactResults = await CrmContactService.GetAllAsync(contactSearch);
    }

    private void PickContact(CrmContactSimpleDto contact)
    {
        // Picking only fills the field and does not dial; a contact without a number clears it.
        phoneNumber = contact.PhoneNumber ?? "";
        showContactPicker = false;
    }

    // ---- Notes (in-call, side-panel tab) ----
    private bool showNotesPanel;
    private string callNotes = "";
    private bool isNotesSaving;
    private bool isNotesSavedToServer;
    /// <summary>
    /// Call the notes belong to; set by StartCall and used by both the local and the server save.
    /// </summary>
    private Guid? notesCallUid;
    private int? notesCallId;
    private System.Timers.Timer? notesDebounceTimer;

    /// <summary>
    /// Debounce: each change disposes the pending timer and starts a one-shot one-second timer, so
    /// five characters typed within a second trigger one local save, a second after the last. The
    /// save runs on a timer thread.
    /// </summary>
    private void OnNotesChanged()
    {
        isNotesSavedToServer = false;
        notesDebounceTimer?.Stop();
        notesDebounceTimer?.Dispose();
        notesDebounceTimer = new System.Timers.Timer(1000);
        notesDebounceTimer.AutoReset = false;
        notesDebounceTimer.Elapsed += async (_, _) =>
        {
            await SaveNotesLocalAsync();
        };
        notesDebounceTimer.Start();
    }

    private async Task SaveNotesLocalAsync()
    {
        // Nothing is saved before a call has set notesCallUid; local save errors are ignored.
        if (notesCallUid == null) return;
        try
        {
            await CallSync.SaveNotesLocalAsync(notesCallUid.Value, callNotes);
        }
        catch { }
    }

    private async Task SaveNotesToServer()
    {
        if (notesCallUid == null || string.IsNullOrWhiteSpace(callNotes)) return;

        isNotesSaving = true;
        StateHasChanged();

        try
        {
            // The debounce is stopped first so a pending local save does not run after the server
            // save.
            StopNotesTimer();
            await CallSync.SaveNotesToServerAsync(notesCallUid.Value, notesCallId, callNotes);
            isNotesSaving = false;
            isNotesSavedToServer = true;
            Toast.ShowInfo("Cagri notu kaydedildi");
        }
        catch
        {
            isNotesSaving = false;
            Toast.ShowError("Not kaydedilemedi");
        }

        StateHasChanged();
    }

    /// <summary>
    /// Hides the notes tab and forgets the note along with its call ids and saved state.
    /// </summary>
    private void CloseNotesPanel()
    {
        StopNotesTimer();
        showNotesPanel = false;
        callNotes = "";
        isNotesSavedToServer = false;
        notesCallUid = null;
        notesCallId = null;
    }

    private void StopNotesTimer()
    {
        notesDebounceTimer?.Stop();
        notesDebounceTimer?.Dispose();
        notesDebounceTimer = null;
    }

    /// <summary>
    /// Detaches the seven SIP handlers attached in OnInitializedAsync, stops both timers and asks
    /// the API to release the user's SIP line; a failing release is ignored. The SipService itself
    /// is not disposed here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        SipService.OnRegistered -= HandleSipRegistered;
        SipService.OnRegistrationFailed -= HandleSipRegistrationFailed;
        SipService.OnCallAnswered -= HandleCallAnswered;
        SipService.OnCallEnded -= HandleCallEnded;
        SipService.OnCallFailed -= HandleCallFailed;
        SipService.OnLineChanged -= HandleLineChanged;
        SipService.OnMuteChanged -= HandleMuteChanged;

        StopTimer();
        StopNotesTimer();

        try
        {
            await Http.PostAsync("api/sipaccounts/my/release", null);
        }
        catch { }
    }
}
