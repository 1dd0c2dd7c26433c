/*
 * Renders the routed page body inside one div with the login-page class, without the top bar or
 * notifications that MainLayout adds.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
namespace CallCenter.Windows.Layout
{
    public class LoginLayout : LayoutComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "login-page");
            builder.AddAttribute(2, "b-h6tha369v8");
            builder.AddContent(3, Body);
            builder.CloseElement();
        }
    }
}
