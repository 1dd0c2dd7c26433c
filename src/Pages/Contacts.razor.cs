/*
 * Contact book page: lists CRM contacts with a search box and a favourites filter. Each row offers
 * call, favourite, edit and delete actions, and a modal dialog handles adding or editing. Each
 * change goes through CrmContactService and is followed by RefreshListAsync, which reloads the
 * whole list instead of patching it. The dialog uses one shared set of edit fields for both adding
 * and editing, and isEditing selects which service call SaveContact makes.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Shared.Helpers;
using CallCenter.Windows.Services;

namespace CallCenter.Windows.Pages;

[Authorize]
[Route("/contacts")]
public class Contacts : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private WindowsPermissionService PermService { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private ISipService SipService { get; set; } = null!;
    [Inject] private CrmContactService CrmContactService { get; set; } = null!;

    /// <summary>
    /// Holds exactly what the last fetch returned, or an empty list if it threw; the page itself
    /// applies no filtering, the search text is only passed to the service.
    /// </summary>
    private List<CrmContactSimpleDto> filteredContacts = new();
    private string searchQuery = "";
    /// <summary>
    /// When true the list comes from GetFavoritesAsync, which takes no query, so the search text
    /// has no effect on results until this is switched off again.
    /// </summary>
    private bool showFavoritesOnly = false;
    /// <summary>
    /// While true the spinner replaces both the list and the empty-state message.
    /// </summary>
    private bool isLoading = false;

    private bool showDialog = false;
    private bool isEditing = false;
    private bool isSaving = false;
    /// <summary>
    /// Zero for a new contact; SaveContact reads it only when isEditing is true.
    /// </summary>
    private int editContactId;
    private string editFullName = "";
    private string editPhoneNumber = "";
    private string? editCompany;
    private string? editEmail;
    /// <summary>
    /// Carried from the edited contact into UpdateAsync, so saving keeps the favourite flag as it
    /// was. The dialog has no input for it, and CreateAsync does not take it.
    /// </summary>
    private bool editIsFavorite;
    /// <summary>
    /// The Operator role is read-only unless the user is also admin; this hides the add, edit and delete
    /// buttons only, and favourite toggling stays available.
    /// </summary>
    private bool isReadOnly => PermService.CustomerRoleId == CustomerRoles.Operator.Id && !PermService.IsAdmin;

    /// <summary>
    /// Rows come from a loop that reuses sequence numbers 43 to 87 for every contact; the renderer
    /// accepts this because each iteration repeats the same source positions. No key is set, so
    /// rows are matched by position between renders.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "contacts-page");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "page-header mb-3 d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(4, "<h5><i class=\"bi bi-people-fill me-2\"></i>Rehber</h5>");
        if (!isReadOnly)
        {
            builder.OpenElement(5, "button");
            builder.AddAttribute(6, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(7, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialog));
            builder.AddMarkupContent(8, "<i class=\"bi bi-plus-circle me-1\"></i>Yeni Kisi\n            ");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(9, "\n\n    ");
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "mb-3");
        builder.OpenElement(12, "div");
        builder.AddAttribute(13, "class", "input-group input-group-sm");
        builder.AddMarkupContent(14, "<span class=\"input-group-text\"><i class=\"bi bi-search\"></i></span>\n            ");
        builder.OpenElement(15, "input");
        builder.AddAttribute(16, "type", "text");
        builder.AddAttribute(17, "class", "form-control");
        builder.AddAttribute(18, "placeholder", "Isim, numara veya firma ara...");
        builder.AddAttribute(19, "value", searchQuery);
        // oninput fires on every keystroke, so each character typed triggers a new server query
        // through OnSearch.
        builder.AddAttribute(20, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(21, "\n\n    ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-2");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-sm " + (showFavoritesOnly ? "btn-warning" : "btn-outline-secondary"));
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavorites));
        builder.AddMarkupContent(27, "<i class=\"bi bi-star-fill me-1\"></i>\n            ");
        builder.AddContent(28, showFavoritesOnly ? "Tum Kisiler" : "Favoriler");
        builder.CloseElement();
        builder.AddMarkupContent(29, "\n        ");
        builder.OpenElement(30, "span");
        builder.AddAttribute(31, "class", "text-muted small ms-2");
        // Counts what the last fetch returned, so in favourites mode it shows the number of
        // favourites regardless of any search text.
        builder.AddContent(32, filteredContacts.Count);
        builder.AddContent(33, " kisi");
        builder.CloseElement();
        builder.CloseElement();

        // The loading check comes first, so an empty list during a fetch shows the spinner, not
        // the no-contacts message.
        if (isLoading)
        {
            builder.AddMarkupContent(34, "<div class=\"text-center py-5\"><div class=\"spinner-border text-primary\" role=\"status\"></div></div>");
        }
        else if (filteredContacts.Count == 0)
        {
            builder.OpenElement(35, "div");
            builder.AddAttribute(36, "class", "text-center py-5 text-muted");
            builder.AddMarkupContent(37, "<i class=\"bi bi-people\" style=\"font-size: 3rem;\"></i>\n            ");
            builder.OpenElement(38, "p");
            builder.AddAttribute(39, "class", "mt-2");
            // The message depends only on whether search text exists. In favourites mode, an empty
            // result with no search text still reads as no contacts having been added.
            builder.AddContent(40, string.IsNullOrEmpty(searchQuery) ? "Henuz kisi eklenmemis." : "Arama sonucu bulunamadi.");
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "list-group");
            foreach (var contact in filteredContacts)
            {
                builder.OpenElement(43, "div");
                builder.AddAttribute(44, "class", "list-group-item list-group-item-action d-flex justify-content-between align-items-center");

                builder.OpenElement(45, "div");
                builder.AddAttribute(46, "class", "d-flex align-items-center gap-2");
                builder.OpenElement(47, "button");
                builder.AddAttribute(48, "class", "btn btn-sm btn-link p-0");
                // The lambda captures the foreach variable, which is a fresh variable on each
                // iteration, so every star button acts on its own row's contact id.
                builder.AddAttribute(49, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavorite(contact.Id)));
                builder.AddAttribute(50, "title", "Favori");
                builder.OpenElement(51, "i");
                builder.AddAttribute(52, "class", "bi " + (contact.IsFavorite ? "bi-star-fill text-warning" : "bi-star text-muted"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(53, "\n                        ");
                builder.OpenElement(54, "div");
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "fw-bold small");
                builder.AddContent(57, contact.FullName);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                            ");
                builder.OpenElement(59, "div");
                builder.AddAttribute(60, "class", "text-muted");
                builder.AddAttribute(61, "style", "font-size: 0.8rem;");
                builder.AddMarkupContent(62, "<i class=\"bi bi-telephone me-1\"></i>");
                builder.AddContent(63, contact.PhoneNumber);
                if (!string.IsNullOrEmpty(contact.Company))
                {
                    builder.OpenElement(64, "span");
                    builder.AddAttribute(65, "class", "ms-2");
                    builder.AddMarkupContent(66, "<i class=\"bi bi-building me-1\"></i>");
                    builder.AddContent(67, contact.Company);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(68, "\n                    ");
                builder.OpenElement(69, "div");
                builder.AddAttribute(70, "class", "d-flex gap-1");
                builder.OpenElement(71, "button");
                builder.AddAttribute(72, "class", "btn btn-sm btn-success");
                // Hands the stored number to the dialer page as a query parameter, through
                // CallContact.
                builder.AddAttribute(73, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallContact(contact.PhoneNumber)));
                builder.AddAttribute(74, "title", "Ara");
                // Read at render time, so the call button only changes enabled state when this
                // page re-renders for some other reason.
                builder.AddAttribute(75, "disabled", !SipService.IsRegistered);
                builder.AddMarkupContent(76, "<i class=\"bi bi-telephone-fill\"></i>");
                builder.CloseElement();
                if (!isReadOnly)
                {
                    builder.OpenElement(77, "button");
                    builder.AddAttribute(78, "class", "btn btn-sm btn-outline-primary");
                    builder.AddAttribute(79, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(contact)));
                    builder.AddAttribute(80, "title", "Duzenle");
                    builder.AddMarkupContent(81, "<i class=\"bi bi-pencil\"></i>");
                    builder.CloseElement();
                    builder.AddMarkupContent(82, "\n                            ");
                    builder.OpenElement(83, "button");
                    builder.AddAttribute(84, "class", "btn btn-sm btn-outline-danger");
                    builder.AddAttribute(85, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteContact(contact.Id)));
                    builder.AddAttribute(86, "title", "Sil");
                    builder.AddMarkupContent(87, "<i class=\"bi bi-trash\"></i>");
                    builder.CloseElement();
                }
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The modal is built after the page container closes, as its sibling, with its own
        // backdrop. It exists only while showDialog is true. Closing it removes the inputs from
        // the DOM, while the edit fields keep their values.
        if (showDialog)
        {
            builder.AddMarkupContent(88, "<div class=\"modal-backdrop fade show\"></div>\n    ");
            builder.OpenElement(89, "div");
            builder.AddAttribute(90, "class", "modal fade show d-block");
            builder.AddAttribute(91, "tabindex", "-1");
            builder.OpenElement(92, "div");
            builder.AddAttribute(93, "class", "modal-dialog modal-sm modal-dialog-centered");
            builder.OpenElement(94, "div");
            builder.AddAttribute(95, "class", "modal-content");

            builder.OpenElement(96, "div");
            builder.AddAttribute(97, "class", "modal-header");
            builder.OpenElement(98, "h6");
            builder.AddAttribute(99, "class", "modal-title");
            builder.OpenElement(100, "i");
            builder.AddAttribute(101, "class", "bi " + (isEditing ? "bi-pencil" : "bi-person-plus") + " me-2");
            builder.CloseElement();
            builder.AddMarkupContent(102, "\n                        ");
            builder.AddContent(103, isEditing ? "Kisi Duzenle" : "Yeni Kisi");
            builder.CloseElement();
            builder.AddMarkupContent(104, "\n                    ");
            builder.OpenElement(105, "button");
            builder.AddAttribute(106, "type", "button");
            builder.AddAttribute(107, "class", "btn-close");
            builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(109, "\n                ");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "class", "modal-body");

            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "mb-2");
            builder.AddMarkupContent(114, "<label class=\"form-label small\">Isim *</label>\n                        ");
            builder.OpenElement(115, "input");
            builder.AddAttribute(116, "type", "text");
            builder.AddAttribute(117, "class", "form-control form-control-sm");
            builder.AddAttribute(118, "value", BindConverter.FormatValue(editFullName));
            // The binder writes editFullName on the change event, when the value is committed,
            // typically on leaving the field, not on each keystroke. SetUpdatesAttributeName tells
            // the renderer this event updates the value attribute.
            builder.AddAttribute(119, "onchange", EventCallback.Factory.CreateBinder(this, value => editFullName = value, editFullName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(120, "\n                    ");
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "mb-2");
            builder.AddMarkupContent(123, "<label class=\"form-label small\">Numara *</label>\n                        ");
            builder.OpenElement(124, "input");
            builder.AddAttribute(125, "type", "text");
            builder.AddAttribute(126, "class", "form-control form-control-sm");
            builder.AddAttribute(127, "value", BindConverter.FormatValue(editPhoneNumber));
            builder.AddAttribute(128, "onchange", EventCallback.Factory.CreateBinder(this, value => editPhoneNumber = value, editPhoneNumber));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(129, "\n                    ");
            builder.OpenElement(130, "div");
            builder.AddAttribute(131, "class", "mb-2");
            builder.AddMarkupContent(132, "<label class=\"form-label small\">Firma</label>\n                        ");
            builder.OpenElement(133, "input");
            builder.AddAttribute(134, "type", "text");
            builder.AddAttribute(135, "class", "form-control form-control-sm");
            builder.AddAttribute(136, "value", BindConverter.FormatValue(editCompany));
            builder.AddAttribute(137, "onchange", EventCallback.Factory.CreateBinder<string?>(this, value => editCompany = value, editCompany));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(138, "\n                    ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "mb-2");
            builder.AddMarkupContent(141, "<label class=\"form-label small\">E-posta</label>\n                        ");
            builder.OpenElement(142, "input");
            builder.AddAttribute(143, "type", "email");
            builder.AddAttribute(144, "class", "form-control form-control-sm");
            builder.AddAttribute(145, "value", BindConverter.FormatValue(editEmail));
            builder.AddAttribute(146, "onchange", EventCallback.Factory.CreateBinder<string?>(this, value => editEmail = value, editEmail));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(147, "\n                ");
            builder.OpenElement(148, "div");
            builder.AddAttribute(149, "class", "modal-footer");
            builder.OpenElement(150, "button");
            builder.AddAttribute(151, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(152, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
            builder.AddContent(153, "Iptal");
            builder.CloseElement();
            builder.AddMarkupContent(154, "\n                    ");
            builder.OpenElement(155, "button");
            builder.AddAttribute(156, "class", "btn btn-sm btn-primary");
            builder.AddAttribute(157, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveContact));
            // Disabled while a save is in flight, so repeated clicks cannot start a second create
            // or update.
            builder.AddAttribute(158, "disabled", isSaving);
            if (isSaving)
            {
                builder.AddMarkupContent(159, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
            }
            builder.AddMarkupContent(160, "<i class=\"bi bi-check-circle me-1\"></i>Kaydet\n                    ");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    protected override async Task OnInitializedAsync()
    {
        // First load, run with the initial search text and favourites off, so it goes through
        // GetAllAsync.
        await RefreshListAsync();
    }

    /// <summary>
    /// Sets isLoading and renders at once so the spinner shows during the await. Any exception from
    /// the service is swallowed and leaves an empty list, which then renders as the empty-state
    /// message. No render follows the finally block; the final render comes from the calling event
    /// callback or lifecycle step completing.
    /// </summary>
    private async Task RefreshListAsync()
    {
        isLoading = true;
        StateHasChanged();
        try
        {
            if (showFavoritesOnly)
                filteredContacts = await CrmContactService.GetFavoritesAsync();
            else
                filteredContacts = await CrmContactService.GetAllAsync(searchQuery);
        }
        catch
        {
            filteredContacts = new();
        }
        finally
        {
            isLoading = false;
        }
    }

    private async Task OnSearch(ChangeEventArgs e)
    {
        // A null input value becomes empty text before it is used as the query.
        searchQuery = e.Value?.ToString() ?? "";
        await RefreshListAsync();
    }

    private async Task ToggleFavorites()
    {
        showFavoritesOnly = !showFavoritesOnly;
        await RefreshListAsync();
    }

    private async Task ToggleFavorite(int id)
    {
        // On success the whole list is refetched, so in favourites mode an unfavourited contact
        // drops out at once. On a false result only an error toast is shown and the list is left
        // as is.
        if (await CrmContactService.ToggleFavoriteAsync(id)) await RefreshListAsync();
        else Toast.ShowError("Favori durumu guncellenemedi.");
    }

    private void CallContact(string number)
    {
        NavigationManager.NavigateTo($"/dialer?number={number}");
    }

    /// <summary>
    /// Resets every edit field so values from a previously edited contact cannot carry into a new
    /// one.
    /// </summary>
    private void OpenAddDialog()
    {
        editContactId = 0;
        editFullName = "";
        editPhoneNumber = "";
        editCompany = null;
        editEmail = null;
        editIsFavorite = false;
        isEditing = false;
        showDialog = true;
    }

    /// <summary>
    /// Copies the row's values into the edit fields instead of binding to the DTO, so cancelling
    /// the dialog leaves the listed contact unchanged.
    /// </summary>
    private void OpenEditDialog(CrmContactSimpleDto contact)
    {
        editContactId = contact.Id;
        editFullName = contact.FullName;
        editPhoneNumber = contact.PhoneNumber;
        editCompany = contact.Company;
        editEmail = contact.Email;
        editIsFavorite = contact.IsFavorite;
        isEditing = true;
        showDialog = true;
    }

    private async Task SaveContact()
    {
        // Name and number are required, and whitespace-only counts as empty. The return is silent:
        // the dialog stays open and no message is shown.
        if (string.IsNullOrWhiteSpace(editFullName) || string.IsNullOrWhiteSpace(editPhoneNumber))
            return;

        isSaving = true;
        // Renders now so the disabled save button and spinner appear before the awaited service
        // call.
        StateHasChanged();

        try
        {
            // Only the number goes through PhoneHelper.Sanitize; name, company and email are
            // passed exactly as entered.
            var sanitized = PhoneHelper.Sanitize(editPhoneNumber);

            if (isEditing)
            {
                var ok = await CrmContactService.UpdateAsync(editContactId, editFullName, sanitized, editCompany, editEmail, editIsFavorite);
                // A false result is still shown as a success toast, with a note that the change
                // was put in the offline queue; only an exception reaches the error toast.
                Toast.ShowSuccess(ok ? "Kisi guncellendi" : "Kisi guncellendi (cevrimdisi kuyruga eklendi)");
            }
            else
            {
                var ok = await CrmContactService.CreateAsync(editFullName, sanitized, editCompany, editEmail);
                Toast.ShowSuccess(ok ? "Kisi eklendi" : "Kisi eklendi (cevrimdisi kuyruga eklendi)");
            }

            // Runs only after a completed service call. If an exception is thrown, neither the
            // close nor the refresh runs, and the dialog stays open with the entered values so the
            // user can retry.
            CloseDialog();
            await RefreshListAsync();
        }
        catch (Exception ex)
        {
            Toast.ShowError("Hata: " + ex.Message);
        }
        finally
        {
            // Reset in finally so the save button is enabled again even after an error.
            isSaving = false;
        }
    }

    private async Task DeleteContact(int id)
    {
        // Called straight from the row button. As with saving, a false result is reported as
        // queued offline rather than as a failure, and the list is refreshed in both cases.
        var ok = await CrmContactService.DeleteAsync(id);
        Toast.ShowInfo(ok ? "Kisi silindi" : "Kisi silindi (cevrimdisi kuyruga eklendi)");
        await RefreshListAsync();
    }

    private void CloseDialog()
    {
        // Only hides the dialog; the edit fields keep their values until OpenAddDialog or
        // OpenEditDialog overwrites them.
        showDialog = false;
    }
}
