using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using CallCenter.Windows;
using CallCenter.Windows.Layout;
namespace CallCenter.Windows.Layout
{
    public class LoginLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "login-page");
            // Scoped-CSS attribute: it must match the suffix used in this layout's stylesheet, or
            // the login-page styles stop applying.
            __builder.AddAttribute(2, "b-h6tha369v8");
            __builder.AddContent(3, 
#nullable restore
#line 2 "Layout/LoginLayout.razor"
              Body

#line default
#line hidden
#nullable disable
            );
            __builder.CloseElement();
        }
    }
}
#pragma warning restore 1591
