/*
 * Shows messages raised by ToastService as a stack pinned to the top-right corner. Each message is
 * added when OnShow fires and removed either by its close button or four seconds later. Both list
 * changes happen on the component's render context, and the subscription made in OnInitialized is
 * dropped in Dispose.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CallCenter.Windows.Services;

namespace CallCenter.Windows.Components;

public class ToastNotification : ComponentBase, IDisposable
{
    [Inject] private ToastService ToastService { get; set; } = default!;
    private List<ToastMessage> toasts = new();

    protected override void OnInitialized()
    {
        ToastService.OnShow += HandleShow;
    }

    private void HandleShow(ToastMessage message)
    {
        // ToastService may raise OnShow from any thread, so the change and the re-render are
        // marshalled through InvokeAsync.
        InvokeAsync(() => { toasts.Add(message); StateHasChanged(); });

        // Otomatik kapat
        // The continuation runs on the thread pool, which is why the removal and its render also
        // go through InvokeAsync.
        Task.Delay(4000).ContinueWith(_ =>
        {
            // Remove does nothing when no matching message is left in the list, as happens after a
            // manual close, and the render then repeats the current list.
            InvokeAsync(() => { toasts.Remove(message); StateHasChanged(); });
        });
    }

    /// <summary>
    /// No StateHasChanged call is needed here, because the click arrives through an EventCallback
    /// with this component as receiver, and that re-renders the component after the handler.
    /// </summary>
    private void RemoveToast(ToastMessage toast)
    {
        toasts.Remove(toast);
    }

    /// <summary>
    /// Any ToastType not listed falls back to the secondary colour here and to a bell icon in
    /// GetIcon.
    /// </summary>
    private static string GetBgClass(ToastType type) => type switch
    {
        ToastType.Success => "success",
        ToastType.Error => "danger",
        ToastType.Warning => "warning",
        ToastType.Info => "info",
        _ => "secondary"
    };

    private static string GetIcon(ToastType type) => type switch
    {
        ToastType.Success => "bi-check-circle-fill",
        ToastType.Error => "bi-exclamation-triangle-fill",
        ToastType.Warning => "bi-exclamation-circle-fill",
        ToastType.Info => "bi-info-circle-fill",
        _ => "bi-bell-fill"
    };

    public void Dispose()
    {
        ToastService.OnShow -= HandleShow;
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no toasts, nothing is rendered, not even the empty container.
        if (toasts.Count == 0)
            return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "toast-container position-fixed top-0 end-0 p-3");
        builder.AddAttribute(2, "style", "z-index: 1090;");
        foreach (var toast in toasts)
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "toast show align-items-center text-bg-" + GetBgClass(toast.Type) + " border-0");
            builder.AddAttribute(5, "role", "alert");
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "d-flex");

            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "toast-body");
            builder.OpenElement(10, "i");
            builder.AddAttribute(11, "class", "bi " + GetIcon(toast.Type) + " me-1");
            builder.CloseElement();
            builder.AddMarkupContent(12, "\n                        ");
            builder.AddContent(13, toast.Message);
            builder.CloseElement();
            builder.AddMarkupContent(14, "\n                    ");

            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "btn-close btn-close-white me-2 m-auto");
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveToast(toast)));
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }
}
