/*
 * Renders a modal for handing the active call to another number, built directly with
 * RenderTreeBuilder. Input passes through PhoneHelper.Sanitize on each keystroke, the confirm
 * button stays disabled while the number is empty or a transfer runs, and Transfer calls
 * ISipService.BlindTransferAsync and reports its result through OnTransferred. The parent shows
 * and hides the dialog through IsVisible; closing or transferring clears the number.
 */
using CallCenter.Shared.Helpers;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CallCenter.Windows.Components;

/// <summary>Blind transfer of the active call to a typed number.</summary>
public class TransferDialog : ComponentBase
{
    [Inject] private ISipService SipService { get; set; } = null!;

    /// <summary>
    /// Owned by the parent; the dialog keeps no open state of its own, so Close only raises
    /// OnClosed.
    /// </summary>
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public EventCallback OnClosed { get; set; }
    /// <summary>
    /// Receives the bool that BlindTransferAsync returned.
    /// </summary>
    [Parameter] public EventCallback<bool> OnTransferred { get; set; }

    private string number = "";
    /// <summary>
    /// Set for the whole await of a transfer so a second click cannot start another one.
    /// </summary>
    private bool isTransferring;

    /// <summary>Renders nothing while hidden; fixed sequence numbers as the diff requires.</summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible) return;

        builder.AddMarkupContent(0, "<div class=\"modal-backdrop fade show\"></div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal fade show d-block");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered modal-sm");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.AddMarkupContent(10, "<h5 class=\"modal-title\"><i class=\"bi bi-arrow-left-right me-2\"></i>Cagriyi Aktar</h5>");
        builder.OpenElement(11, "button");
        builder.AddAttribute(12, "type", "button");
        builder.AddAttribute(13, "class", "btn-close");
        builder.AddAttribute(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "modal-body");
        builder.AddMarkupContent(17, "<label class=\"form-label small\">Numara veya dahili</label>");
        builder.OpenElement(18, "input");
        builder.AddAttribute(19, "type", "text");
        builder.AddAttribute(20, "class", "form-control form-control-sm transfer-number");
        builder.AddAttribute(21, "placeholder", "Ornek: 1002");
        builder.AddAttribute(22, "value", BindConverter.FormatValue(number));
        // The binder runs Sanitize on every input event, so typing "10-02" stores "1002";
        // SetUpdatesAttributeName marks value as changed by this handler so the field shows the
        // sanitized text.
        builder.AddAttribute(23, "oninput", EventCallback.Factory.CreateBinder(this, value => number = PhoneHelper.Sanitize(value), number));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "modal-footer");
        builder.OpenElement(26, "button");
        builder.AddAttribute(27, "type", "button");
        builder.AddAttribute(28, "class", "btn btn-secondary btn-sm");
        builder.AddAttribute(29, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(30, "Iptal");
        builder.CloseElement();
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "type", "button");
        builder.AddAttribute(33, "class", "btn btn-primary btn-sm transfer-confirm");
        // Transfer repeats this same check itself, so the rule holds even if a click arrives
        // before the button re-renders.
        builder.AddAttribute(34, "disabled", number.Length == 0 || isTransferring);
        builder.AddAttribute(35, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Transfer));
        builder.AddMarkupContent(36, "<i class=\"bi bi-arrow-left-right me-1\"></i>Transfer");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>An empty number transfers nothing; otherwise the result of the REFER is reported.</summary>
    private async Task Transfer()
    {
        if (number.Length == 0 || isTransferring) return;
        // Set before the await, so the render that follows the handler's first yield already
        // disables the button.
        isTransferring = true;
        try
        {
            var success = await SipService.BlindTransferAsync(number);
            // Cleared whatever the result; if BlindTransferAsync throws, the number stays,
            // OnTransferred is not raised, and finally still resets isTransferring.
            number = "";
            await OnTransferred.InvokeAsync(success);
        }
        finally
        {
            isTransferring = false;
        }
    }

    /// <summary>
    /// Clears the typed number before notifying the parent, so the next opening starts empty.
    /// </summary>
    private Task Close()
    {
        number = "";
        return OnClosed.InvokeAsync();
    }
}
