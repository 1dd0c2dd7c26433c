/*
 * Shows the SIP gateway list for signed-in users and lets them create, edit and delete gateways
 * through a backend API. The render tree is built by hand: a header with a create button, a
 * toolbar with a refresh button, a card that shows a spinner, an empty message or a table, and a
 * form component that is always rendered. LoadData is the single reload path. Initialization,
 * refresh, form save and both delete paths run it. It toggles isLoading around the fetch, and
 * every action button is disabled while that flag is set. The create and edit buttons reach the
 * form through a captured component reference; they do not pass data through parameters.
 */
using CallCenter.Shared.DTOs;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;

namespace CallCenter.Windows.Pages;

[Authorize]
[Route("/sip-accounts")]
public class SipAccounts : ComponentBase
{
    [Inject] WindowsPermissionService PermService { get; set; } = default!;
    [Inject] HttpClient HttpClient { get; set; } = default!;
    [Inject] ToastService Toast { get; set; } = default!;
    [Inject] ILocalRepository LocalRepo { get; set; } = default!;

    /// <summary>
    /// Stays null until the first fetch finishes, and is also null when the API returns no body.
    /// Rendering treats null the same as an empty list.
    /// </summary>
    private List<SipAccountListDto>? sipAccounts;
    /// <summary>
    /// True only while LoadData is waiting on the API. The render code reads it to show the spinner
    /// and to disable the action buttons.
    /// </summary>
    private bool isLoading;

    /// <summary>
    /// Assigned by the reference capture on the form component once it has rendered. Because of
    /// that, it is already set before any button click can reach OpenCreateForm or OpenEditForm.
    /// </summary>
    private SipAccountForm sipForm = null!;

    /// <summary>
    /// Sequence numbers must stay constant per source position and increase in source order, so the
    /// renderer can match frames between renders. Numbers inside the loop repeat for each row,
    /// which is expected. Renumber with care when adding elements.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "SIP Hesap Ayarlari - CybeNor")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");

        // Header with the create button
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex align-items-center justify-content-between mb-4 flex-wrap gap-2");
        builder.AddMarkupContent(6, "<h4 class=\"mb-0\"><i class=\"bi bi-router-fill me-2 text-primary\"></i>SIP Hesap Ayarlari\n    </h4>\n    ");
        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "class", "btn btn-primary btn-sm");
        // Passing this as the receiver makes the component re-render after the handler finishes.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenCreateForm));
        builder.AddMarkupContent(10, "<i class=\"bi bi-plus-lg me-1\"></i>Yeni Gateway\n    ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\n\n");

        // Toolbar with the refresh button
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "card border-0 shadow-sm mb-3");
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "card-body py-2");
        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "row g-2 align-items-center");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "col-auto");
        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadData));
        // The refresh button is disabled during a load, so repeated clicks cannot start
        // overlapping fetches.
        builder.AddAttribute(23, "disabled", isLoading);
        builder.AddMarkupContent(24, "<i class=\"bi bi-arrow-clockwise me-1\"></i>Yenile\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(25, "\n\n");

        // Gateway list
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "card border-0 shadow-sm");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "card-body p-0");

        // The three states are exclusive: loading wins over stale data, so old rows are hidden
        // while a reload is in progress.
        if (isLoading)
        {
            builder.AddMarkupContent(30, "<div class=\"text-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else if (sipAccounts == null || sipAccounts.Count == 0)
        {
            // This message appears when the load failed, when the response was empty, and when no
            // gateways exist.
            builder.AddMarkupContent(31, "<div class=\"text-center text-muted py-5\"><i class=\"bi bi-router fs-1 d-block mb-2 opacity-25\"></i>\n                <span>SIP gateway bulunamadi</span></div>");
        }
        else
        {
            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "table-responsive");
            builder.OpenElement(34, "table");
            builder.AddAttribute(35, "class", "table table-hover table-sm mb-0");
            builder.AddMarkupContent(36, "<thead class=\"table-light\"><tr><th>Gateway Adi</th>\n                            <th>Sunucu</th>\n                            <th>Port</th>\n                            <th>Hatlar</th>\n                            <th>Transport</th>\n                            <th>Varsayilan</th>\n                            <th>Durum</th>\n                            <th style=\"width: 100px;\"></th></tr></thead>\n                    ");
            builder.OpenElement(37, "tbody");

            foreach (var sip in sipAccounts)
            {
                builder.OpenElement(38, "tr");
                // Inactive gateways get a grey row class. Active rows get an empty class
                // attribute.
                builder.AddAttribute(39, "class", sip.IsActive ? "" : "table-secondary");

                builder.OpenElement(40, "td");
                builder.AddAttribute(41, "class", "fw-medium");
                builder.AddContent(42, sip.Name);
                builder.CloseElement();
                builder.AddMarkupContent(43, "\n                                ");

                builder.OpenElement(44, "td");
                builder.AddContent(45, sip.Server);
                builder.CloseElement();
                builder.AddMarkupContent(46, "\n                                ");

                builder.OpenElement(47, "td");
                builder.AddAttribute(48, "class", "text-muted");
                builder.AddContent(49, sip.Port);
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                                ");

                builder.OpenElement(51, "td");
                builder.OpenElement(52, "span");
                builder.AddAttribute(53, "class", "badge bg-info-subtle text-info");
                // Renders active lines over total lines; for example, 3 and 8 produce "3 / 8".
                builder.AddContent(54, sip.ActiveLineCount);
                builder.AddContent(55, " / ");
                builder.AddContent(56, sip.LineCount);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(57, "\n                                ");

                builder.OpenElement(58, "td");
                builder.OpenElement(59, "span");
                builder.AddAttribute(60, "class", "badge bg-secondary-subtle text-secondary");
                // A null transport is displayed as UDP; the value is only substituted on screen.
                builder.AddContent(61, sip.Transport ?? "UDP");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(62, "\n                                ");

                builder.OpenElement(63, "td");
                builder.AddAttribute(64, "class", "text-center");
                if (sip.IsDefault)
                {
                    builder.AddMarkupContent(65, "<i class=\"bi bi-star-fill text-warning\"></i>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(66, "\n                                ");

                builder.OpenElement(67, "td");
                if (sip.IsActive)
                {
                    builder.AddMarkupContent(68, "<span class=\"badge bg-success-subtle text-success\">Aktif</span>");
                }
                else
                {
                    builder.AddMarkupContent(69, "<span class=\"badge bg-secondary-subtle text-secondary\">Pasif</span>");
                }
                builder.CloseElement();
                builder.AddMarkupContent(70, "\n                                ");

                builder.OpenElement(71, "td");
                builder.OpenElement(72, "button");
                builder.AddAttribute(73, "class", "btn btn-outline-primary btn-sm me-1");
                builder.AddAttribute(74, "title", "Duzenle");
                // The foreach variable is a fresh variable on each pass, so every row's lambda
                // refers to its own gateway.
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditForm(sip)));
                builder.AddAttribute(76, "disabled", isLoading);
                builder.AddMarkupContent(77, "<i class=\"bi bi-pencil\"></i>");
                builder.CloseElement();
                builder.AddMarkupContent(78, "\n                                    ");
                builder.OpenElement(79, "button");
                builder.AddAttribute(80, "class", "btn btn-outline-danger btn-sm");
                builder.AddAttribute(81, "title", "Sil");
                // The delete runs straight from the click. It uses the list item's Id, unlike the
                // form path, which uses the local record's backend id.
                builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteSipAccountAsync(sip)));
                builder.AddAttribute(83, "disabled", isLoading);
                builder.AddMarkupContent(84, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            // The footer is inside the table branch, so it only appears when at least one row
            // exists.
            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "card-footer bg-white border-top");
            builder.OpenElement(87, "small");
            builder.AddAttribute(88, "class", "text-muted");
            builder.AddContent(89, "Toplam: ");
            // This counts only the loaded items, which is at most the 1000 requested in a single
            // page.
            builder.AddContent(90, sipAccounts.Count);
            builder.AddContent(91, " kayit");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(92, "\n\n");

        // Create / edit form
        builder.OpenComponent<SipAccountForm>(93);
        // When the form reports a save, the list is reloaded from the API.
        builder.AddComponentParameter(94, "OnSaved", EventCallback.Factory.Create(this, LoadData));
        // Deletes requested from inside the form come back here carrying the local entity, not the
        // list DTO.
        builder.AddComponentParameter(95, "OnDelete", EventCallback.Factory.Create<LocalSipAccount>(this, HandleFormDelete));
        builder.AddComponentReferenceCapture(96, form => sipForm = (SipAccountForm)form);
        builder.CloseComponent();
    }

    /// <summary>
    /// The first load runs here. The component renders again when this task completes, which clears
    /// the spinner.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadData();
    }

    /// <summary>
    /// Handles a delete raised by the form. The backend call depends on whether the local record
    /// has a backend id.
    /// </summary>
    private async Task HandleFormDelete(LocalSipAccount sip)
    {
        try
        {
            // When there is no backend id, no request is sent, and the code falls through to the
            // success toast and a reload.
            if (sip.BackendSipAccountId.HasValue)
            {
                var response = await HttpClient.DeleteAsync($"api/sipaccounts/{sip.BackendSipAccountId.Value}");
                if (!response.IsSuccessStatusCode)
                {
                    Toast.ShowError("Silme islemi basarisiz.");
                    return;
                }
            }

            Toast.ShowSuccess("Gateway basariyla silindi.");
            await LoadData();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Silme islemi basarisiz: " + ex.Message);
        }
    }

    /// <summary>
    /// Fetches the full list in one page. It leaves isLoading false on every exit path and leaves
    /// the list non-null after any exception.
    /// </summary>
    private async Task LoadData()
    {
        isLoading = true;
        // Forces a render before the await, so the spinner and disabled buttons appear while the
        // request is in flight.
        StateHasChanged();

        try
        {
            // pageSize=1000 asks for everything in one page. Any records past the first 1000 are
            // not loaded.
            var result = await HttpClient.GetFromJsonAsync<PagedResult<SipAccountListDto>>("api/sipaccounts?pageSize=1000");
            // A null response body leaves the list null, and the render shows the empty message.
            sipAccounts = result?.Items;
        }
        catch (Exception ex)
        {
            Toast.ShowError("Veri yuklenemedi: " + ex.Message);
            // On failure, the list is replaced with an empty one, so the previous rows disappear
            // instead of staying stale.
            sipAccounts = [];
        }
        finally
        {
            // There is no StateHasChanged here. The re-render that follows the event handler or
            // OnInitializedAsync shows the result.
            isLoading = false;
        }
    }

    /// <summary>
    /// Needs sipForm to be assigned by the reference capture; the form itself decides how to
    /// display the create state.
    /// </summary>
    private void OpenCreateForm()
    {
        sipForm.OpenForCreate();
    }

    /// <summary>
    /// Hands the list DTO to the form, which loads or edits the details itself.
    /// </summary>
    private void OpenEditForm(SipAccountListDto sip)
    {
        sipForm.OpenForEdit(sip);
    }

    private async Task DeleteSipAccountAsync(SipAccountListDto sip)
    {
        // The null check guards the handler, even though the table always passes a non-null row.
        if (sip == null)
        {
            return;
        }

        try
        {
            // Any non-success status code shows an error and keeps the current list unchanged.
            // Only a successful response triggers a reload.
            var response = await HttpClient.DeleteAsync($"api/sipaccounts/{sip.Id}");

            if (response.IsSuccessStatusCode)
            {
                Toast.ShowSuccess("Gateway basariyla silindi.");
                await LoadData();
            }
            else
            {
                Toast.ShowError("Silme islemi basarisiz.");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError("Silme islemi basarisiz: " + ex.Message);
        }
    }
}
