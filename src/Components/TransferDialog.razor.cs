using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace CallCenter.Windows.Components;

/// <summary>Blind transfer of the active call to a typed number (issue 10).</summary>
public class TransferDialog : ComponentBase
{
    [Parameter] public bool IsVisible { get; set; }
    [Parameter] public EventCallback OnClosed { get; set; }
    [Parameter] public EventCallback<bool> OnTransferred { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
    }
}
