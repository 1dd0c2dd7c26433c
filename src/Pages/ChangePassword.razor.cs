/*
 * Renders a change-password page for a signed-in user and sends the change through
 * WindowsAuthService. BuildRenderTree lays out a card with a header, optional success and error
 * alerts, an EditForm whose body BuildForm supplies, and a footer. BuildForm calls
 * AddPasswordField three times to bind the inputs to one shared model. On a valid submit,
 * HandleSubmit clears both messages and checks the new password against the confirmation and the
 * current one. It then calls the service while isLoading disables the inputs and turns the button
 * into a spinner. After that it either shows a message and goes to /dashboard, or shows the
 * service's error.
 */
using System.Linq.Expressions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Services;
using CallCenter.Windows.Layout;

namespace CallCenter.Windows.Pages
{
    [Layout(typeof(LoginLayout))]
    [Route("/change-password")]
    [Authorize]
    public class ChangePassword : ComponentBase
    {
        /// <summary>
        /// Added as a value-less attribute to every element and inline markup fragment this page
        /// emits, so that styles keyed on that attribute reach them.
        /// </summary>
        private const string Scope = "b-xyb0q5178j";

        /// <summary>
        /// Built only from constants, so it stays a compile-time const and is emitted verbatim as
        /// raw markup.
        /// </summary>
        private const string HeaderMarkup =
            $"<div class=\"login-header\" {Scope}><div class=\"login-logo change-pw-logo\" {Scope}><i class=\"bi bi-shield-lock\" {Scope}></i></div>\n" +
            $"        <h4 class=\"mb-1\" {Scope}>Sifre Degistir</h4>\n" +
            $"        <p class=\"text-muted small mb-0\" {Scope}>Devam etmek icin yeni bir sifre belirleyin</p></div>";

        private const string RulesMarkup =
            $"<div class=\"password-rules mb-3\" {Scope}><small class=\"text-muted\" {Scope}><i class=\"bi bi-info-circle me-1\" {Scope}></i>" +
            "Sifre en az 8 karakter olmali ve buyuk harf, kucuk harf, rakam ve ozel karakter icermelidir.\n" +
            "            </small></div>\n\n        ";

        [Inject] NavigationManager NavigationManager { get; set; } = default!;
        [Inject] WindowsAuthService AuthService { get; set; } = default!;

        /// <summary>
        /// Holds the typed values between renders. It is not reassigned in this class, so EditForm
        /// keeps working against the same instance.
        /// </summary>
        private ChangePasswordModel model = new();
        /// <summary>
        /// A null or empty value makes AddAlert emit nothing, which is how each alert is hidden.
        /// </summary>
        private string? errorMessage;
        private string? successMessage;
        private bool isLoading;

        /// <summary>
        /// Sequence numbers are fixed literals per source position so the renderer can match frames
        /// between renders. Each alert takes one number (8, 9) because its inner frames live in a
        /// region.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sifre Degistir - CybeNor")));
            builder.CloseComponent();
            builder.AddMarkupContent(3, "\n\n");

            builder.OpenElement(4, "div");
            builder.AddAttribute(5, "class", "login-card");
            builder.AddAttribute(6, Scope);
            builder.AddMarkupContent(7, HeaderMarkup);

            // Success is placed before error. HandleSubmit clears both first and sets at most one,
            // so a single alert shows after a submit.
            AddAlert(builder, 8, successMessage, "alert-success", "bi-check-circle-fill");
            AddAlert(builder, 9, errorMessage, "alert-danger", "bi-exclamation-triangle-fill");

            builder.OpenComponent<EditForm>(10);
            builder.AddComponentParameter(11, "Model", model);
            // Creating the callback with this as receiver makes the component re-render once
            // HandleSubmit finishes, which is what shows the final isLoading and message state.
            builder.AddComponentParameter(12, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleSubmit));
            builder.AddComponentParameter(13, "FormName", "ChangePasswordForm");
            // The EditContext argument is ignored; BuildForm reads the component's own fields
            // instead.
            builder.AddAttribute(14, "ChildContent", (RenderFragment<EditContext>)(context => BuildForm));
            builder.CloseComponent();
            builder.AddMarkupContent(15, "\n\n    ");

            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "login-footer");
            builder.AddAttribute(18, Scope);
            builder.OpenElement(19, "small");
            builder.AddAttribute(20, "class", "text-muted");
            builder.AddAttribute(21, Scope);
            builder.AddContent(22, "© ");
            // Read from the local clock on every render.
            builder.AddContent(23, DateTime.Now.Year);
            builder.AddContent(24, " CybeNor");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Returns before opening anything when there is no message, so a hidden alert adds no
        /// frames. The region gives the inner frames their own numbering from 0, so they cannot
        /// clash with the caller's sequence numbers.
        /// </summary>
        private static void AddAlert(RenderTreeBuilder builder, int sequence, string? message, string alertClass, string icon)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", $"alert {alertClass} d-flex align-items-center py-2 mb-3");
            builder.AddAttribute(2, "role", "alert");
            builder.AddAttribute(3, Scope);
            builder.AddMarkupContent(4, $"<i class=\"bi {icon} me-2\" {Scope}></i>\n            ");
            builder.OpenElement(5, "span");
            builder.AddAttribute(6, "class", "small");
            builder.AddAttribute(7, Scope);
            // Added as text content rather than markup, so a service error message is shown
            // literally, not parsed as HTML.
            builder.AddContent(8, message);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseRegion();
        }

        private void BuildForm(RenderTreeBuilder builder)
        {
            // Connects data-annotation validation to the form's EditContext, which decides whether
            // OnValidSubmit fires.
            builder.OpenComponent<DataAnnotationsValidator>(0);
            builder.CloseComponent();
            builder.AddMarkupContent(1, "\n\n        ");

            // Passes the current value, a setter and an expression for the same property, the trio
            // a two-way binding needs.
            AddPasswordField(builder, 2, "currentPassword", "Mevcut Sifre", "bi-key",
                model.CurrentPassword, value => model.CurrentPassword = value, () => model.CurrentPassword);
            builder.AddMarkupContent(3, "\n\n        ");

            AddPasswordField(builder, 4, "newPassword", "Yeni Sifre", "bi-lock",
                model.NewPassword, value => model.NewPassword = value, () => model.NewPassword);
            builder.AddMarkupContent(5, "\n\n        ");

            AddPasswordField(builder, 6, "confirmPassword", "Yeni Sifre Tekrar", "bi-lock-fill",
                model.ConfirmPassword, value => model.ConfirmPassword = value, () => model.ConfirmPassword);
            builder.AddMarkupContent(7, "\n\n        ");

            builder.AddMarkupContent(8, RulesMarkup);

            builder.OpenElement(9, "button");
            builder.AddAttribute(10, "type", "submit");
            builder.AddAttribute(11, "class", "btn btn-primary w-100 py-2");
            // With a false value Blazor leaves the attribute out, so the button is enabled again
            // when isLoading clears.
            builder.AddAttribute(12, "disabled", isLoading);
            builder.AddAttribute(13, Scope);
            if (isLoading)
            {
                builder.AddMarkupContent(14, $"<span class=\"spinner-border spinner-border-sm me-2\" role=\"status\" {Scope}></span>\n                ");
                builder.AddMarkupContent(15, $"<span {Scope}>Degistiriliyor...</span>");
            }
            else
            {
                builder.AddMarkupContent(16, $"<i class=\"bi bi-check-lg me-2\" {Scope}></i>\n                ");
                builder.AddMarkupContent(17, $"<span {Scope}>Sifreyi Degistir</span>");
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Wires up InputText the way a two-way binding does. The field expression also tells
        /// ValidationMessage which property's errors to list.
        /// </summary>
        private void AddPasswordField(RenderTreeBuilder builder, int sequence, string id, string label, string icon,
            string value, Action<string> setValue, Expression<Func<string>> field)
        {
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "form-floating mb-3");
            builder.AddAttribute(2, Scope);

            builder.OpenComponent<InputText>(3);
            builder.AddComponentParameter(4, "id", id);
            builder.AddComponentParameter(5, "type", "password");
            builder.AddComponentParameter(6, "class", "form-control");
            builder.AddComponentParameter(7, "placeholder", label);
            // Blocks editing while a request is in flight.
            builder.AddComponentParameter(8, "disabled", isLoading);
            builder.AddComponentParameter(9, "Value", value);
            // Each keystroke commit writes through setValue into the model and re-renders this
            // component.
            builder.AddComponentParameter(10, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
            builder.AddComponentParameter(11, "ValueExpression", field);
            builder.CloseComponent();

            builder.AddMarkupContent(12, "\n            ");
            builder.AddMarkupContent(13, $"<label for=\"{id}\" {Scope}><i class=\"bi {icon} me-1\" {Scope}></i>{label}\n            </label>\n            ");

            builder.OpenComponent<ValidationMessage<string>>(14);
            builder.AddComponentParameter(15, "For", field);
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseRegion();
        }

        private async Task HandleSubmit()
        {
            errorMessage = null;
            successMessage = null;

            // Ordinal string comparison. For example, "Abc12345!" and "abc12345!" differ, so this
            // error appears.
            if (model.NewPassword != model.ConfirmPassword)
            {
                errorMessage = "Yeni sifreler eslesmiyor.";
                return;
            }

            // Only reached once the confirmation matches, so comparing the new password alone is
            // enough.
            if (model.NewPassword == model.CurrentPassword)
            {
                errorMessage = "Yeni sifre mevcut sifreden farkli olmalidir.";
                return;
            }

            // The button and inputs switch state at the first render after the await below yields.
            isLoading = true;

            try
            {
                var result = await AuthService.ChangePasswordAsync(new ChangePasswordRequest
                {
                    CurrentPassword = model.CurrentPassword,
                    NewPassword = model.NewPassword
                });

                if (result.Success)
                {
                    successMessage = "Sifreniz basariyla degistirildi. Yonlendiriliyorsunuz...";
                    // Required because the delay keeps the handler from finishing. Without it the
                    // success message would not render before navigation.
                    StateHasChanged();
                    await Task.Delay(1500);
                    // Navigates within the app without a full page reload.
                    NavigationManager.NavigateTo("/dashboard", forceLoad: false);
                }
                else
                {
                    // If the service returns a null or empty message, no alert is shown.
                    errorMessage = result.ErrorMessage;
                }
            }
            finally
            {
                // Runs even if the service call throws. The re-render after the handler ends then
                // re-enables the form.
                isLoading = false;
            }
        }

        /// <summary>
        /// Shared by all three bound inputs. Empty-string defaults keep the values non-null for
        /// binding and for the comparisons in HandleSubmit.
        /// </summary>
        private class ChangePasswordModel
        {
            public string CurrentPassword { get; set; } = string.Empty;
            public string NewPassword { get; set; } = string.Empty;
            public string ConfirmPassword { get; set; } = string.Empty;
        }
    }
}
