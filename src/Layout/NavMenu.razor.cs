/*
 * Renders the navigation sidebar: a fixed header, three NavLink entries (dialer, call history,
 * contacts) and a footer showing the signed-in user's full name and role description. The name and
 * role start as placeholder text. RefreshUserInfo fills them in once after the first render, and
 * again each time the authentication state provider raises its change event. The subscription made
 * in OnInitialized is removed in Dispose, so the two must stay paired.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using CallCenter.Windows.Services;
using CallCenter.Shared.Enums;

namespace CallCenter.Windows.Layout;

public class NavMenu : ComponentBase, IDisposable
{
    /// <summary>
    /// Attribute added to each element built with OpenElement. It matches the attribute already
    /// written inside the literal markup strings, so the component's scoped styles reach both kinds
    /// of content.
    /// </summary>
    private const string Scope = "b-q7ucfmyljc";

    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;
    [Inject] private WindowsPermissionService PermService { get; set; } = null!;
    [Inject] private WindowsAuthService AuthService { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;

    /// <summary>
    /// Shown until the first lookup completes; RefreshUserInfo overwrites it, with a fixed fallback
    /// label when the auth service returns null.
    /// </summary>
    private string fullName = "...";
    /// <summary>
    /// Empty until RefreshUserInfo resolves the role, so the role line is blank on first paint.
    /// </summary>
    private string roleName = "";

    /// <summary>
    /// Sequence numbers are literals fixed per source position so the renderer can diff one render
    /// against the next. When entries are added or moved, keep them unique and in increasing source
    /// order within this method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0,
            "<div class=\"sidebar-header\" b-q7ucfmyljc><div class=\"d-flex align-items-center justify-content-between px-3 py-2\" b-q7ucfmyljc>" +
            "<a class=\"brand\" href b-q7ucfmyljc><i class=\"bi bi-headset me-2\" b-q7ucfmyljc></i>\n            " +
            "<span class=\"brand-text\" b-q7ucfmyljc>CybeNor</span></a></div></div>\n\n");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "sidebar-body");
        builder.AddAttribute(3, Scope);
        builder.OpenElement(4, "nav");
        builder.AddAttribute(5, Scope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "nav-item");
        builder.AddAttribute(8, Scope);
        builder.OpenComponent<NavLink>(9);
        builder.AddComponentParameter(10, "class", "nav-link");
        builder.AddComponentParameter(11, "href", "dialer");
        // NavLinkMatch.All marks this link active only when the whole URL matches; the other two
        // links keep the default prefix matching.
        builder.AddComponentParameter(12, "Match", NavLinkMatch.All);
        builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(14, "<i class=\"bi bi-telephone-fill\" b-q7ucfmyljc></i>\n                ");
            content.AddMarkupContent(15, "<span b-q7ucfmyljc>Cagri Takip</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(16, "\n\n        ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "nav-item");
        builder.AddAttribute(19, Scope);
        builder.OpenComponent<NavLink>(20);
        builder.AddComponentParameter(21, "class", "nav-link");
        builder.AddComponentParameter(22, "href", "calls/history");
        builder.AddComponentParameter(23, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(24, "<i class=\"bi bi-clock-history\" b-q7ucfmyljc></i>\n                ");
            content.AddMarkupContent(25, "<span b-q7ucfmyljc>Arama Gecmisi</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n\n        ");
        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "nav-item");
        builder.AddAttribute(29, Scope);
        builder.OpenComponent<NavLink>(30);
        builder.AddComponentParameter(31, "class", "nav-link");
        builder.AddComponentParameter(32, "href", "contacts");
        builder.AddComponentParameter(33, "ChildContent", (RenderFragment)(content =>
        {
            content.AddMarkupContent(34, "<i class=\"bi bi-person-vcard-fill\" b-q7ucfmyljc></i>\n                ");
            content.AddMarkupContent(35, "<span b-q7ucfmyljc>Rehber</span>");
        }));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(36, "\n\n");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "sidebar-footer");
        builder.AddAttribute(39, Scope);
        builder.OpenElement(40, "div");
        builder.AddAttribute(41, "class", "agent-status");
        builder.AddAttribute(42, Scope);
        builder.OpenElement(43, "div");
        builder.AddAttribute(44, "class", "d-flex align-items-center");
        builder.AddAttribute(45, Scope);
        builder.AddMarkupContent(46, "<div class=\"agent-avatar\" b-q7ucfmyljc><i class=\"bi bi-person-circle\" b-q7ucfmyljc></i></div>\n            ");
        builder.OpenElement(47, "div");
        builder.AddAttribute(48, "class", "agent-info");
        builder.AddAttribute(49, Scope);
        builder.OpenElement(50, "span");
        builder.AddAttribute(51, "class", "agent-name");
        builder.AddAttribute(52, Scope);
        // AddContent writes the name as text, so any markup characters in it are shown literally
        // rather than parsed.
        builder.AddContent(53, fullName);
        builder.CloseElement();
        builder.AddMarkupContent(54, "\n                ");
        builder.OpenElement(55, "span");
        builder.AddAttribute(56, "class", "agent-role");
        builder.AddAttribute(57, Scope);
        builder.AddContent(58, roleName);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Subscribes to the provider's event; the handler keeps this component referenced from the
        // provider until Dispose removes it.
        AuthStateProvider.AuthenticationStateChanged += OnAuthStateChanged;
    }

    /// <summary>
    /// The lookup runs after the first render, so the sidebar appears at once with the
    /// placeholders. The StateHasChanged call inside RefreshUserInfo then re-renders it with the
    /// real values.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
            await RefreshUserInfo();
    }

    /// <summary>
    /// async void is required by the event signature; nothing awaits it, so a failed lookup is
    /// caught here and the labels stay as they were.
    /// </summary>
    private async void OnAuthStateChanged(Task<AuthenticationState> task)
    {
        try { await RefreshUserInfo(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Reads the full name, then loads permissions and maps the customer role id to its
    /// description; a null name or an id with no matching role falls back to fixed labels. Both
    /// fields are set before the single re-render. InvokeAsync is used because this method is also
    /// entered from the auth event handler, not only from a render lifecycle step.
    /// </summary>
    private async Task RefreshUserInfo()
    {
        fullName = await AuthService.GetFullNameAsync() ?? "Kullanici";

        await PermService.LoadAsync();
        // LoadAsync is awaited first so CustomerRoleId is read only after the permissions have
        // been loaded.
        roleName = CustomerRoles.GetById(PermService.CustomerRoleId)?.Description ?? "Operator";

        await InvokeAsync(StateHasChanged);
    }

    public void Dispose()
    {
        // Must mirror the subscription in OnInitialized exactly, using the same method group, or
        // the handler stays attached.
        AuthStateProvider.AuthenticationStateChanged -= OnAuthStateChanged;
    }
}
