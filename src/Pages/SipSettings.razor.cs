/*
 * Renders a SIP settings page with cards for audio codecs, SRTP, a STUN server, a ringtone file
 * and a static GSM gateway guide. OnInitializedAsync first loads permissions and sends users
 * without the SipSettings module to /dashboard; otherwise it copies the codec list, STUN server
 * and ringtone path from ISipService into local fields. The render tree binds controls to those
 * fields. Codec checkboxes and the two text boxes change only local state until their Apply button
 * pushes it to the service. The SRTP switch instead writes to the service as soon as it changes.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Authorization;
using CallCenter.Windows.Services;
using CallCenter.Windows.Models;

namespace CallCenter.Windows.Pages;

[Authorize]
[Route("/sip-settings")]
public class SipSettings : ComponentBase
{
    /// <summary>
    /// Injected services: permissions decide access, Toast reports each save result, and SipService
    /// is both the source of initial values and the target of every change.
    /// </summary>
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private WindowsPermissionService PermService { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private ISipService SipService { get; set; } = default!;

    /// <summary>
    /// Codec objects returned by the service; ToggleCodec flips IsEnabled on these entries, and
    /// SaveCodecs reads them back. Empty until initialization finishes, so an early render shows no
    /// checkboxes.
    /// </summary>
    private List<CodecInfo> availableCodecs = new();
    /// <summary>
    /// Edit buffer for the STUN text box, sent to the service only by SaveStun.
    /// </summary>
    private string stunServer = "";
    /// <summary>
    /// Edit buffer for the ringtone text box, sent to the service only by SaveRingtone.
    /// </summary>
    private string ringtonePath = "";

    /// <summary>
    /// Builds the markup by hand with fixed sequence numbers so Blazor's diff can match frames
    /// between renders. The codec loop reuses the numbers 13 to 34 for every item, and each
    /// OpenElement is paired with a CloseElement in nesting order.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sip-settings-page");
        builder.AddMarkupContent(2, "<div class=\"page-header mb-3\"><h5><i class=\"bi bi-gear-fill me-2\"></i>SIP Ayarlari</h5></div>\n\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "row g-3");

        // Codec card
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "col-12 col-md-6");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "card");
        builder.AddMarkupContent(9, "<div class=\"card-header py-2\"><h6 class=\"mb-0\"><i class=\"bi bi-soundwave me-2\"></i>Ses Codec'leri</h6></div>\n                ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "card-body");
        builder.AddMarkupContent(12, "<p class=\"text-muted small mb-2\">SIP aramalari icin kullanilacak codec'leri secin:</p>");
        // One checkbox and label per codec, in the order the service returned them.
        foreach (var codec in availableCodecs)
        {
            // Shared by the input id and the label's for attribute so that clicking the label
            // toggles the box.
            var codecId = "codec_" + codec.Name;
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "form-check mb-1");
            builder.OpenElement(15, "input");
            builder.AddAttribute(16, "class", "form-check-input");
            builder.AddAttribute(17, "type", "checkbox");
            builder.AddAttribute(18, "id", codecId);
            // Reflects the locally held IsEnabled value, not what the service currently applies.
            builder.AddAttribute(19, "checked", codec.IsEnabled);
            // For a checkbox, e.Value carries a bool. A null value is treated as unchecked, and
            // the change only updates the local list.
            builder.AddAttribute(20, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                e => ToggleCodec(codec.Name, (bool)(e.Value ?? false))));
            builder.CloseElement();
            builder.AddMarkupContent(21, "\n                            ");
            builder.OpenElement(22, "label");
            builder.AddAttribute(23, "class", "form-check-label small");
            builder.AddAttribute(24, "for", codecId);
            builder.OpenElement(25, "strong");
            builder.AddContent(26, codec.Name);
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                                ");
            builder.OpenElement(28, "span");
            builder.AddAttribute(29, "class", "text-muted");
            builder.AddMarkupContent(30, "— ");
            // For example, a codec with SampleRate 8000 and PayloadType 0 renders as "— 8000 Hz
            // (PT 0)".
            builder.AddContent(31, codec.SampleRate);
            builder.AddContent(32, " Hz (PT ");
            builder.AddContent(33, codec.PayloadType);
            builder.AddContent(34, ")");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(35, "button");
        builder.AddAttribute(36, "class", "btn btn-sm btn-primary mt-2");
        // Applies the current checkbox state through SaveCodecs, which refuses an empty selection.
        builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveCodecs));
        builder.AddMarkupContent(38, "<i class=\"bi bi-check me-1\"></i>Codec Uygula\n                    ");
        builder.CloseElement();
        // These three closes end the card body, the card and the column in turn.
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(39, "\n\n        ");

        // Security card
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "col-12 col-md-6");
        builder.OpenElement(42, "div");
        builder.AddAttribute(43, "class", "card");
        builder.AddMarkupContent(44, "<div class=\"card-header py-2\"><h6 class=\"mb-0\"><i class=\"bi bi-shield-lock me-2\"></i>Guvenlik</h6></div>\n                ");
        builder.OpenElement(45, "div");
        builder.AddAttribute(46, "class", "card-body");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "form-check form-switch mb-3");
        builder.OpenElement(49, "input");
        builder.AddAttribute(50, "class", "form-check-input");
        builder.AddAttribute(51, "type", "checkbox");
        builder.AddAttribute(52, "id", "srtpSwitch");
        // Read straight from the service on every render, so the switch shows the applied SRTP
        // state instead of a local copy.
        builder.AddAttribute(53, "checked", SipService.IsSrtpEnabled);
        // No Apply button here: ToggleSrtp calls the service immediately on each change.
        builder.AddAttribute(54, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ToggleSrtp));
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n                        ");
        builder.AddMarkupContent(56, "<label class=\"form-check-label\" for=\"srtpSwitch\">\n                            SRTP (Sifrelenmis Ses)\n                        </label>\n                        ");
        builder.AddMarkupContent(57, "<div class=\"text-muted small\">Ses verilerini sifreler. PBX'in SRTP desteklemesi gerekir.</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(58, "\n\n        ");

        // NAT / STUN card
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "col-12 col-md-6");
        builder.OpenElement(61, "div");
        builder.AddAttribute(62, "class", "card");
        builder.AddMarkupContent(63, "<div class=\"card-header py-2\"><h6 class=\"mb-0\"><i class=\"bi bi-globe me-2\"></i>NAT / STUN</h6></div>\n                ");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "card-body");
        builder.OpenElement(66, "div");
        builder.AddAttribute(67, "class", "mb-3");
        builder.AddMarkupContent(68, "<label class=\"form-label small\">STUN Sunucusu</label>\n                        ");
        builder.OpenElement(69, "input");
        builder.AddAttribute(70, "type", "text");
        builder.AddAttribute(71, "class", "form-control form-control-sm");
        builder.AddAttribute(72, "placeholder", "stun.l.google.com:19302");
        // The value, change-binder and SetUpdatesAttributeName trio is what @bind expands to. It
        // formats stunServer into the box, assigns typed text back on change, and tells the
        // renderer the browser updates "value" itself.
        builder.AddAttribute(73, "value", BindConverter.FormatValue(stunServer));
        builder.AddAttribute(74, "onchange", EventCallback.Factory.CreateBinder(this, value => stunServer = value, stunServer));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(75, "\n                        ");
        builder.AddMarkupContent(76, "<div class=\"text-muted small mt-1\">NAT arkasindaysaniz STUN sunucusu gerekli olabilir.</div>");
        builder.CloseElement();
        builder.AddMarkupContent(77, "\n                    ");
        builder.OpenElement(78, "button");
        builder.AddAttribute(79, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(80, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveStun));
        builder.AddMarkupContent(81, "<i class=\"bi bi-check me-1\"></i>STUN Uygula\n                    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(82, "\n\n        ");

        // Ringtone card
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "class", "col-12 col-md-6");
        builder.OpenElement(85, "div");
        builder.AddAttribute(86, "class", "card");
        builder.AddMarkupContent(87, "<div class=\"card-header py-2\"><h6 class=\"mb-0\"><i class=\"bi bi-music-note-beamed me-2\"></i>Zil Sesi</h6></div>\n                ");
        builder.OpenElement(88, "div");
        builder.AddAttribute(89, "class", "card-body");
        builder.OpenElement(90, "div");
        builder.AddAttribute(91, "class", "mb-3");
        builder.AddMarkupContent(92, "<label class=\"form-label small\">Zil Sesi Dosyasi (.wav, .mp3)</label>\n                        ");
        builder.OpenElement(93, "input");
        builder.AddAttribute(94, "type", "text");
        builder.AddAttribute(95, "class", "form-control form-control-sm");
        builder.AddAttribute(96, "placeholder", "C:\\...\\ringtone.wav");
        builder.AddAttribute(97, "value", BindConverter.FormatValue(ringtonePath));
        // Same binding pattern as the STUN box, writing into ringtonePath.
        builder.AddAttribute(98, "onchange", EventCallback.Factory.CreateBinder(this, value => ringtonePath = value, ringtonePath));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.AddMarkupContent(99, "\n                        ");
        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "text-muted small mt-1");
        builder.AddMarkupContent(102, "\n                            Bos birakilirsa varsayilan sistem sesi kullanilir.\n");
        // Compares the service's applied path, not the text box. The "Mevcut" line can therefore
        // differ from the typed value until SaveRingtone runs, and it disappears when the applied
        // path is null or empty.
        if (!string.IsNullOrEmpty(SipService.RingtonePath))
        {
            builder.AddMarkupContent(103, "<br>");
            builder.OpenElement(104, "span");
            builder.AddAttribute(105, "class", "text-success");
            builder.AddContent(106, "Mevcut: ");
            builder.AddContent(107, SipService.RingtonePath);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                    ");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(111, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveRingtone));
        builder.AddMarkupContent(112, "<i class=\"bi bi-check me-1\"></i>Zil Sesi Uygula\n                    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(113, "\n\n        ");

        // GSM gateway info card
        builder.AddMarkupContent(114, "<div class=\"col-12\"><div class=\"card border-info\"><div class=\"card-header py-2 bg-info bg-opacity-10\"><h6 class=\"mb-0\"><i class=\"bi bi-sim me-2\"></i>GSM Gateway (SIM Kart Erisimi)</h6></div>\n                <div class=\"card-body\"><p class=\"text-muted small\">\n                        GSM Gateway cihazlari (GoIP, Dinstar vb.) ile SIM kart uzerinden mobil/sabit hat aramalari yapabilirsiniz.\n                        Gateway cihazinin SIP sunucu bilgilerini admin panelinden SIP hesabi olarak ekleyin.\n                    </p>\n                    <div class=\"row g-2\"><div class=\"col-md-4\"><div class=\"card bg-light\"><div class=\"card-body py-2 text-center\"><i class=\"bi bi-router text-primary\" style=\"font-size: 1.5rem;\"></i>\n                                    <div class=\"small mt-1\"><strong>1. Gateway Kur</strong></div>\n                                    <div class=\"text-muted\" style=\"font-size: 0.75rem;\">GoIP/Dinstar cihazini aga bagla</div></div></div></div>\n                        <div class=\"col-md-4\"><div class=\"card bg-light\"><div class=\"card-body py-2 text-center\"><i class=\"bi bi-sim text-success\" style=\"font-size: 1.5rem;\"></i>\n                                    <div class=\"small mt-1\"><strong>2. SIM Tak</strong></div>\n                                    <div class=\"text-muted\" style=\"font-size: 0.75rem;\">SIM karti cihaza yerlestir</div></div></div></div>\n                        <div class=\"col-md-4\"><div class=\"card bg-light\"><div class=\"card-body py-2 text-center\"><i class=\"bi bi-telephone-plus text-info\" style=\"font-size: 1.5rem;\"></i>\n                                    <div class=\"small mt-1\"><strong>3. SIP Hesabi Ekle</strong></div>\n                                    <div class=\"text-muted\" style=\"font-size: 0.75rem;\">Gateway IP'sini SIP hesabina tanimla</div></div></div></div></div>\n                    <div class=\"alert alert-info small py-2 mt-2 mb-0\"><i class=\"bi bi-info-circle me-1\"></i>\n                        Gateway'in SIP sunucusu olarak kaydedildikten sonra,\n                        Dialer'dan normal SIP araması gibi GSM hattindan arama yapabilirsiniz.\n                        Prefix kurali (ornegin 0 ile baslayan numaralar GSM'e yonlendir) PBX tarafinda yapilir.\n                    </div></div></div></div>");
        // Closes the "row g-3" container, then the outer page div.
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Permissions must be loaded before HasModule is asked. On redirect the method returns early
    /// and the fields keep their empty defaults.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await PermService.LoadAsync();
        if (!PermService.HasModule(AppModule.SipSettings))
        {
            NavigationManager.NavigateTo("/dashboard");
            return;
        }
        // Takes the service's list as-is; later toggles mutate these codec objects directly.
        availableCodecs = SipService.GetAvailableCodecs();
        // Null service values become empty strings so the text boxes always bind to a non-null
        // value.
        stunServer = SipService.StunServer ?? "";
        ringtonePath = SipService.RingtonePath ?? "";
    }

    /// <summary>
    /// Finds the codec by exact, case-sensitive name and takes the first match. An unknown name is
    /// silently ignored.
    /// </summary>
    private void ToggleCodec(string name, bool enabled)
    {
        var codec = availableCodecs.FirstOrDefault(c => c.Name == name);
        if (codec != null) codec.IsEnabled = enabled;
    }

    /// <summary>
    /// Sends the enabled codec names in list order. For example, with three codecs of which two are
    /// checked, a two-name list is passed to SetEnabledCodecs.
    /// </summary>
    private void SaveCodecs()
    {
        var enabled = availableCodecs.Where(c => c.IsEnabled).Select(c => c.Name).ToList();
        // With nothing checked, a warning is shown and the service keeps its previous codec set.
        if (enabled.Count == 0)
        {
            Toast.ShowWarning("En az bir codec secili olmali");
            return;
        }
        SipService.SetEnabledCodecs(enabled);
        Toast.ShowSuccess("Codec ayarlari guncellendi (yeni aramalarda gecerli)");
    }

    /// <summary>
    /// Applies SRTP on every switch change, with a null value counted as off. The toast text
    /// follows the new state.
    /// </summary>
    private void ToggleSrtp(ChangeEventArgs e)
    {
        var enabled = (bool)(e.Value ?? false);
        SipService.SetSrtp(enabled);
        Toast.ShowInfo(enabled ? "SRTP aktif" : "SRTP kapatildi");
    }

    private void SaveStun()
    {
        // An empty or whitespace-only box is sent as null, so "   " clears the setting. Any other
        // text is passed exactly as typed, without trimming.
        SipService.SetStunServer(string.IsNullOrWhiteSpace(stunServer) ? null : stunServer);
        Toast.ShowSuccess("STUN ayari guncellendi");
    }

    private void SaveRingtone()
    {
        // Same rule as SaveStun: blank input becomes null, which per the card text falls back to
        // the default system sound. Otherwise the typed path goes through unchanged, without
        // checking that the file exists.
        SipService.SetRingtone(string.IsNullOrWhiteSpace(ringtonePath) ? null : ringtonePath);
        Toast.ShowSuccess("Zil sesi ayari guncellendi");
    }
}
