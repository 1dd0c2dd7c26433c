/*
 * Builds the application's root component, which puts the router inside a cascading authentication
 * state. A matched route renders through AuthorizeRouteView with MainLayout as the default layout,
 * and RedirectToLogin is shown when the user is not authorised for that route. An unmatched URL
 * renders a fixed not-found message inside MainLayout instead.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using CallCenter.Windows.Components;
using CallCenter.Windows.Layout;

namespace CallCenter.Windows
{
    public class BlazorApp : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The authentication state cascades from the outermost component, so
            // AuthorizeRouteView and every page below it can read it without resolving it
            // themselves.
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)((authContent) => {
                authContent.OpenComponent<Router>(2);
                // Only routes declared in the assembly that holds BlazorApp are discovered,
                // because no additional assemblies are passed to the Router.
                authContent.AddComponentParameter(3, "AppAssembly", typeof(BlazorApp).Assembly);
                authContent.AddAttribute(4, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)((routeData) => (found) => {
                    found.OpenComponent<AuthorizeRouteView>(5);
                    found.AddComponentParameter(6, "RouteData", routeData);
                    found.AddComponentParameter(7, "DefaultLayout", typeof(MainLayout));
                    // The authentication-state context is ignored, and RedirectToLogin is rendered
                    // with no parameters.
                    found.AddAttribute(8, "NotAuthorized", (RenderFragment<AuthenticationState>)((context) => (notAuthorized) => {
                        notAuthorized.OpenComponent<RedirectToLogin>(9);
                        notAuthorized.CloseComponent();
                    }
                    ));
                    found.CloseComponent();
                }
                ));
                authContent.AddAttribute(10, "NotFound", (RenderFragment)((notFound) => {
                    notFound.OpenComponent<LayoutView>(11);
                    // The not-found content uses the same MainLayout, so the top bar and banners
                    // stay visible on an unknown URL.
                    notFound.AddComponentParameter(12, "Layout", typeof(MainLayout));
                    notFound.AddAttribute(13, "ChildContent", (RenderFragment)((layoutContent) => {
                        layoutContent.AddMarkupContent(14, "<div class=\"text-center py-5\"><h4>Sayfa bulunamadi</h4>\n                    <p class=\"text-muted\">Aradiginiz sayfa mevcut degil.</p></div>");
                    }
                    ));
                    notFound.CloseComponent();
                }
                ));
                authContent.CloseComponent();
            }
            ));
            builder.CloseComponent();
        }
    }
}
