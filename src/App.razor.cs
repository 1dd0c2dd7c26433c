using System.Reflection;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using CallCenter.Shared;
using CallCenter.Windows.Components;

namespace CallCenter.Windows
{
    /// <summary>
    /// Root component: routes every page through authentication state, and sends users who are not
    /// authorized to the login redirect.
    /// </summary>
    public class BlazorApp : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            // Cascades the authentication state so AuthorizeRouteView and any page below it can
            // read the current user without injecting the provider.
            __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.CascadingAuthenticationState>(0);
            __builder.AddAttribute(1, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                // The sequence numbers passed to the builder must stay fixed per call site; the
                // renderer diffs by them, so renumbering changes what it thinks moved.
                __builder2.OpenComponent<Microsoft.AspNetCore.Components.Routing.Router>(2);
                __builder2.AddComponentParameter(3, "AppAssembly", (
#nullable restore
#line 2 "CallCenter.Shared/App.razor"
                               typeof(CallCenter.Windows.BlazorApp).Assembly

#line default
#line hidden
#nullable disable
                ));
                __builder2.AddAttribute(4, "Found", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (__builder3) => {
                    // AuthorizeRouteView enforces the page's authorization attributes; the default
                    // layout applies only to pages that declare none of their own.
                    __builder3.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeRouteView>(5);
                    __builder3.AddComponentParameter(6, "RouteData", (
#nullable restore
#line 4 "CallCenter.Shared/App.razor"
                             routeData

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddComponentParameter(7, "DefaultLayout", (
#nullable restore
#line 4 "CallCenter.Shared/App.razor"
                                                                typeof(CallCenter.Windows.Layout.MainLayout)

#line default
#line hidden
#nullable disable
                    ));
                    // Shown instead of the page when authorization fails; RedirectToLogin takes
                    // over navigation from here.
                    __builder3.AddAttribute(8, "NotAuthorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder4) => {
                        __builder4.OpenComponent<RedirectToLogin>(9);
                        __builder4.CloseComponent();
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                // Unknown routes still render inside MainLayout, so they get the top bar and the
                // session handling that lives there.
                __builder2.AddAttribute(10, "NotFound", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) => {
                    __builder3.OpenComponent<Microsoft.AspNetCore.Components.LayoutView>(11);
                    __builder3.AddComponentParameter(12, "Layout", (
#nullable restore
#line 10 "CallCenter.Shared/App.razor"
                              typeof(CallCenter.Windows.Layout.MainLayout)

#line default
#line hidden
#nullable disable
                    ));
                    __builder3.AddAttribute(13, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) => {
                        __builder4.AddMarkupContent(14, "<div class=\"text-center py-5\"><h4>Sayfa bulunamadi</h4>\n                    <p class=\"text-muted\">Aradiginiz sayfa mevcut degil.</p></div>");
                    }
                    ));
                    __builder3.CloseComponent();
                }
                ));
                __builder2.CloseComponent();
            }
            ));
            __builder.CloseComponent();
        }
    }
}
#pragma warning restore 1591
