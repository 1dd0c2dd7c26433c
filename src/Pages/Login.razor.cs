/*
 * Renders the login page as a hand-built render tree, driven by two async flows: a server
 * reachability check and a sign-in submit. On initialization, CheckServerAsync requests the health
 * endpoint and records whether the server answered. While the server is unreachable, a warning
 * with a retry button is shown and the two inputs and the submit button are disabled. A valid form
 * submit runs HandleLogin, which sends the credentials to WindowsAuthService and then either
 * navigates or stores the error for the next render. Rendering reads only the private flags, so
 * each flow changes state and relies on the rerender after its event or lifecycle step to show it.
 */
using System.Linq.Expressions;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CallCenter.Shared.DTOs;
using Microsoft.Extensions.Configuration;

namespace CallCenter.Windows.Pages;

[Layout(typeof(Layout.LoginLayout))]
[Route("/login")]
public class Login : ComponentBase
{
    /// <summary>
    /// Scope attribute added to every element built here. The same literal is repeated inside the
    /// raw markup strings, so changing it means changing every string too, or scoped styles stop
    /// matching.
    /// </summary>
    private const string ScopeAttribute = "b-steq81i9l4";

    [Inject] private IConfiguration Config { get; set; } = null!;
    [Inject] private HttpClient Http { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private WindowsAuthService AuthService { get; set; } = null!;

    /// <summary>
    /// Form state bound two-way to the inputs. The fields start empty rather than null, so the
    /// bound string values are never null.
    /// </summary>
    private LoginModel model = new();
    private string? errorMessage;
    private bool isLoading;
    private bool serverChecked;
    private bool isCheckingServer;
    /// <summary>
    /// Starts true so the inputs are enabled during the first check. The warning also stays hidden
    /// until serverChecked confirms a failed check.
    /// </summary>
    private bool serverReachable = true;

    /// <summary>
    /// Shared by both inputs and the submit button. For example, isLoading false with
    /// serverReachable false gives true, so nothing can be typed or submitted until a retry
    /// succeeds.
    /// </summary>
    private bool InputsDisabled => isLoading || !serverReachable;

    /// <summary>
    /// Sequence numbers rise in source order across this method and its helpers.
    /// RenderServerWarning uses 8–20 and RenderFormContent uses 26–77 to fill the gaps, which keeps
    /// render-tree diffing stable whichever branches are emitted.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Giris - CybeNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "login-card");
        builder.AddAttribute(6, ScopeAttribute);
        builder.AddMarkupContent(7,
            "<div class=\"login-header\" b-steq81i9l4><div class=\"login-logo\" b-steq81i9l4><i class=\"bi bi-headset\" b-steq81i9l4></i></div>\n" +
            "        <h4 class=\"mb-1\" b-steq81i9l4>CybeNor</h4>\n" +
            "        <p class=\"text-muted small mb-0\" b-steq81i9l4>Windows Uygulamasi</p></div>");

        // Both flags are needed. Before the first check finishes, serverReachable is still true,
        // so the warning appears only after a check has completed and failed.
        if (!serverReachable && serverChecked)
        {
            RenderServerWarning(builder);
        }

        builder.OpenComponent<EditForm>(21);
        builder.AddComponentParameter(22, "Model", model);
        builder.AddComponentParameter(23, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleLogin));
        builder.AddComponentParameter(24, "FormName", "LoginForm");
        // The EditContext argument is ignored. The method group itself becomes the child fragment.
        builder.AddAttribute(25, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormContent));
        builder.CloseComponent();
        builder.AddMarkupContent(78, "\n\n    ");

        builder.OpenElement(79, "div");
        builder.AddAttribute(80, "class", "login-footer");
        builder.AddAttribute(81, ScopeAttribute);
        builder.OpenElement(82, "small");
        builder.AddAttribute(83, "class", "text-muted");
        builder.AddAttribute(84, ScopeAttribute);
        builder.AddContent(85, "© ");
        // Year comes from the local machine clock at render time.
        builder.AddContent(86, DateTime.Now.Year);
        builder.AddContent(87, " CybeNor");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderServerWarning(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "alert alert-warning py-2 mb-3");
        builder.AddAttribute(10, "role", "alert");
        builder.AddAttribute(11, ScopeAttribute);
        builder.AddMarkupContent(12, "<i class=\"bi bi-wifi-off me-2\" b-steq81i9l4></i>\n            ");
        builder.AddMarkupContent(13, "<span class=\"small\" b-steq81i9l4>Sunucuya baglanılamıyor. Internet baglantınızı kontrol edin.</span>\n            ");

        builder.OpenElement(14, "button");
        builder.AddAttribute(15, "class", "btn btn-sm btn-outline-warning ms-2");
        // Retry runs the same check as initialization. Because it is an EventCallback, the
        // component rerenders once after the first await and again on completion, so the spinner
        // is visible while the request is in flight.
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CheckServerAsync));
        // Blocks a second retry while a check is running, so two requests cannot race to set
        // serverReachable.
        builder.AddAttribute(17, "disabled", isCheckingServer);
        builder.AddAttribute(18, ScopeAttribute);
        if (isCheckingServer)
        {
            builder.AddMarkupContent(19, "<span class=\"spinner-border spinner-border-sm\" b-steq81i9l4></span>");
        }
        else
        {
            builder.AddMarkupContent(20, "<i class=\"bi bi-arrow-clockwise\" b-steq81i9l4></i>");
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(26);
        builder.CloseComponent();

        // The alert is skipped for both null and empty text. A failed login with no message
        // therefore shows no alert.
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "alert alert-danger d-flex align-items-center py-2 mb-3");
            builder.AddAttribute(29, "role", "alert");
            builder.AddAttribute(30, ScopeAttribute);
            builder.AddMarkupContent(31, "<i class=\"bi bi-exclamation-triangle-fill me-2\" b-steq81i9l4></i>\n                ");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "small");
            builder.AddAttribute(34, ScopeAttribute);
            builder.AddContent(35, errorMessage);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "form-floating mb-3");
        builder.AddAttribute(38, ScopeAttribute);
        builder.OpenComponent<InputText>(39);
        builder.AddComponentParameter(40, "id", "username");
        builder.AddComponentParameter(41, "class", "form-control");
        builder.AddComponentParameter(42, "placeholder", "Kullanici adi");
        builder.AddComponentParameter(43, "disabled", InputsDisabled);
        builder.AddComponentParameter(44, "Value", model.UserName);
        // Writes typed text back into the model. ValueExpression on the next line lets validation
        // and ValidationMessage find this field.
        builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { model.UserName = value; }));
        builder.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => model.UserName));
        builder.CloseComponent();
        builder.AddMarkupContent(47, "\n            ");
        builder.AddMarkupContent(48, "<label for=\"username\" b-steq81i9l4><i class=\"bi bi-person me-1\" b-steq81i9l4></i>Kullanici Adi\n            </label>\n            ");
        builder.OpenComponent<ValidationMessage<string>>(49);
        builder.AddComponentParameter(50, "For", (Expression<Func<string>>)(() => model.UserName));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(51, "\n\n        ");

        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "form-floating mb-3");
        builder.AddAttribute(54, ScopeAttribute);
        builder.OpenComponent<InputText>(55);
        builder.AddComponentParameter(56, "id", "password");
        builder.AddComponentParameter(57, "type", "password");
        builder.AddComponentParameter(58, "class", "form-control");
        builder.AddComponentParameter(59, "placeholder", "Sifre");
        builder.AddComponentParameter(60, "disabled", InputsDisabled);
        builder.AddComponentParameter(61, "Value", model.Password);
        builder.AddComponentParameter(62, "ValueChanged", EventCallback.Factory.Create<string>(this, value => { model.Password = value; }));
        builder.AddComponentParameter(63, "ValueExpression", (Expression<Func<string>>)(() => model.Password));
        builder.CloseComponent();
        builder.AddMarkupContent(64, "\n            ");
        builder.AddMarkupContent(65, "<label for=\"password\" b-steq81i9l4><i class=\"bi bi-lock me-1\" b-steq81i9l4></i>Sifre\n            </label>\n            ");
        builder.OpenComponent<ValidationMessage<string>>(66);
        builder.AddComponentParameter(67, "For", (Expression<Func<string>>)(() => model.Password));
        builder.CloseComponent();
        builder.CloseElement();
        builder.AddMarkupContent(68, "\n\n        ");

        builder.OpenElement(69, "button");
        builder.AddAttribute(70, "type", "submit");
        builder.AddAttribute(71, "class", "btn btn-primary w-100 py-2");
        builder.AddAttribute(72, "disabled", InputsDisabled);
        builder.AddAttribute(73, ScopeAttribute);
        // Text swaps to the in-progress label while HandleLogin awaits, alongside the disabled
        // state from InputsDisabled.
        if (isLoading)
        {
            builder.AddMarkupContent(74, "<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" b-steq81i9l4></span>\n                ");
            builder.AddMarkupContent(75, "<span b-steq81i9l4>Giris yapiliyor...</span>");
        }
        else
        {
            builder.AddMarkupContent(76, "<i class=\"bi bi-box-arrow-in-right me-2\" b-steq81i9l4></i>\n                ");
            builder.AddMarkupContent(77, "<span b-steq81i9l4>Giris Yap</span>");
        }
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Awaited here, so the first render happens before the result arrives and a second render
        // follows when it completes.
        await CheckServerAsync();
    }

    private async Task CheckServerAsync()
    {
        isCheckingServer = true;
        try
        {
            // Bounds the check to five seconds. A timeout cancels the request, which lands in the
            // catch block like any other failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Path is relative, so it resolves against the injected client's base address.
            var response = await Http.GetAsync("health", cts.Token);
            // Only a success status counts as reachable. A reply such as 503 marks the server
            // unreachable even though it answered.
            serverReachable = response.IsSuccessStatusCode;
        }
        catch
        {
            serverReachable = false;
        }
        finally
        {
            // Set in finally so the warning can show after both a failed status and an exception.
            serverChecked = true;
            isCheckingServer = false;
        }
    }

    private async Task HandleLogin()
    {
        // Clears the previous error so a stale message does not stay next to a new attempt.
        errorMessage = null;
        isLoading = true;

        try
        {
            var request = new LoginRequest
            {
                UserName = model.UserName,
                Password = model.Password
            };

            // Exceptions from this call are not caught here. They leave the method after finally
            // has restored isLoading.
            var result = await AuthService.LoginAsync(request);

            if (result.Success)
            {
                // Sifre degisimi gerekiyorsa change-password sayfasina yonlendir
                if (result.MustChangePassword)
                {
                    NavigationManager.NavigateTo("/change-password");
                }
                else
                {
                    NavigationManager.NavigateTo("/dashboard");
                }
            }
            else
            {
                // The form stays on the page with the service's message. Inputs re-enable once
                // finally clears isLoading.
                errorMessage = result.ErrorMessage;
            }
        }
        finally
        {
            // Runs on every path, including navigation and exceptions, so the button never stays
            // stuck in the loading state.
            isLoading = false;
        }
    }

    /// <summary>
    /// Holds only the two bound strings and carries no validation attributes. The
    /// DataAnnotationsValidator therefore has no rules to enforce on it.
    /// </summary>
    private class LoginModel
    {
        public string UserName { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
    }
}
