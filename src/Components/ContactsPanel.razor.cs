/*
 * A contacts side panel, built by hand as a Blazor render tree, that lists contacts from
 * CrmContactService and lets the user search, filter to favourites, call a number, and add, edit
 * or delete entries through a modal dialog. Every reload goes through RefreshListAsync, which asks
 * the service for either all contacts matching the search text or only favourites, and stores the
 * result as-is for rendering. User actions such as typing, toggling, saving and deleting change
 * component fields and then call RefreshListAsync. The dialog is driven entirely by the edit*
 * fields, which OpenAddDialog or OpenEditDialog fill before SaveContact reads them. Calling a
 * contact only raises OnCallRequested with the phone number and leaves dialing to the parent.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Shared.Helpers;
using CallCenter.Windows.Services;

namespace CallCenter.Windows.Components;

public class ContactsPanel : ComponentBase
{
    /// <summary>
    /// Read by isReadOnly on every render; its role data is loaded once in OnInitializedAsync
    /// before the first list fetch.
    /// </summary>
    [Inject] private WindowsPermissionService PermService { get; set; } = null!;
    [Inject] private ToastService Toast { get; set; } = null!;
    [Inject] private CrmContactService CrmContactService { get; set; } = null!;

    /// <summary>
    /// Raised with the contact's phone number exactly as shown in the list; the parent decides what
    /// calling means.
    /// </summary>
    [Parameter] public EventCallback<string> OnCallRequested { get; set; }

    /// <summary>
    /// Read-only means the Operator role without admin rights; it hides the add, edit and delete buttons,
    /// but the favourite star and call button stay available.
    /// </summary>
    private bool isReadOnly => PermService.CustomerRoleId == CustomerRoles.Operator.Id && !PermService.IsAdmin;

    /// <summary>
    /// Holds whatever the service last returned for the current mode and search text; no further
    /// filtering happens in this component, and the toolbar count is simply its size.
    /// </summary>
    private List<CrmContactSimpleDto> filteredContacts = new();
    private string searchQuery = "";
    private bool showFavoritesOnly;
    private bool isLoading;
    /// <summary>
    /// Incremented by each RefreshListAsync call so an older, slower response can recognise it has
    /// been superseded.
    /// </summary>
    private int refreshRequest;

    private bool showDialog;
    private bool isEditing;
    private bool isSaving;
    /// <summary>
    /// Stays 0 when adding; it is only sent to the service when isEditing is true.
    /// </summary>
    private int editContactId;
    private string editFullName = "";
    private string editPhoneNumber = "";
    private string? editCompany;
    private string? editEmail;
    /// <summary>
    /// Copied from the contact when the edit dialog opens and sent back unchanged on update, since
    /// the dialog has no favourite input.
    /// </summary>
    private bool editIsFavorite;

    /// <summary>
    /// Sequence numbers are fixed per source position: the toolbar uses 2 to 20, the search box 22
    /// to 32, the favourites toggle 34 to 40, the list 41 to 91 and the dialog 92 to 164. The
    /// separators at 21 and 33 fill the gaps, so adding elements means picking unused numbers
    /// rather than renumbering.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "contacts-panel-inner");
        RenderToolbar(builder);
        builder.AddMarkupContent(21, "\n\n    ");
        RenderSearchBox(builder);
        builder.AddMarkupContent(33, "\n\n    ");
        RenderFavoritesToggle(builder);
        RenderList(builder);
        builder.CloseElement();

        // The dialog is emitted after the panel's root div is closed, so the backdrop and modal
        // are siblings of the panel rather than nested inside its layout.
        if (showDialog)
            RenderDialog(builder);
    }

    private void RenderToolbar(RenderTreeBuilder builder)
    {
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "d-flex gap-1");
        if (!isReadOnly)
        {
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "class", "btn btn-sm btn-primary");
            // Hidden in read-only mode; OpenAddDialog clears any values left over from a previous
            // edit before the dialog shows.
            builder.AddAttribute(8, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddDialog));
            builder.AddMarkupContent(9, "<i class=\"bi bi-plus-circle me-1\"></i>Yeni Kisi\n                ");
            builder.CloseElement();
        }
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn-sm btn-outline-secondary");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshListAsync));
        builder.AddAttribute(13, "title", "Yenile");
        // Disabled while a fetch is running, which stops a second manual refresh from being queued
        // during the same load.
        builder.AddAttribute(14, "disabled", isLoading);
        builder.AddMarkupContent(15, "<i class=\"bi bi-arrow-clockwise\"></i>");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(16, "\n        ");
        builder.OpenElement(17, "span");
        builder.AddAttribute(18, "class", "text-muted small");
        builder.AddContent(19, filteredContacts.Count);
        builder.AddContent(20, " kisi");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSearchBox(RenderTreeBuilder builder)
    {
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "mb-2");
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "input-group input-group-sm");
        builder.AddMarkupContent(26, "<span class=\"input-group-text\"><i class=\"bi bi-search\"></i></span>\n            ");
        builder.OpenElement(27, "input");
        builder.AddAttribute(28, "type", "text");
        builder.AddAttribute(29, "class", "form-control");
        builder.AddAttribute(30, "placeholder", "Isim, numara veya firma ara...");
        // The value is written one way, and input events update searchQuery. Each keystroke
        // therefore reaches OnSearch right away instead of waiting for the box to lose focus.
        builder.AddAttribute(31, "value", searchQuery);
        builder.AddAttribute(32, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSearch));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFavoritesToggle(RenderTreeBuilder builder)
    {
        builder.OpenElement(34, "div");
        builder.AddAttribute(35, "class", "mb-2");
        builder.OpenElement(36, "button");
        builder.AddAttribute(37, "class", "btn btn-sm " + (showFavoritesOnly ? "btn-warning" : "btn-outline-secondary"));
        builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleFavorites));
        builder.AddMarkupContent(39, "<i class=\"bi bi-star-fill me-1\"></i>\n            ");
        builder.AddContent(40, showFavoritesOnly ? "Tum Kisiler" : "Favoriler");
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderList(RenderTreeBuilder builder)
    {
        // While loading, the spinner replaces the whole list, including the empty-state message,
        // and rendering stops here.
        if (isLoading)
        {
            builder.AddMarkupContent(41, "<div class=\"text-center py-4\"><div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div></div>");
            return;
        }

        if (filteredContacts.Count == 0)
        {
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "text-center py-4 text-muted small");
            builder.AddMarkupContent(44, "<i class=\"bi bi-people d-block mb-1\" style=\"font-size: 2rem;\"></i>\n            ");
            // The message depends only on whether searchQuery is empty, so favourites-only mode
            // with no search text shows the no-contacts-yet text.
            builder.AddContent(45, string.IsNullOrEmpty(searchQuery) ? "Henuz kisi eklenmemis." : "Sonuc bulunamadi.");
            builder.CloseElement();
            return;
        }

        builder.OpenElement(46, "div");
        builder.AddAttribute(47, "class", "list-group list-group-flush side-panel-list");
        foreach (var contact in filteredContacts)
            RenderContactRow(builder, contact);
        builder.CloseElement();
    }

    private void RenderContactRow(RenderTreeBuilder builder, CrmContactSimpleDto contact)
    {
        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "list-group-item list-group-item-action d-flex justify-content-between align-items-center px-2 py-1");

        builder.OpenElement(50, "div");
        builder.AddAttribute(51, "class", "d-flex align-items-center gap-2 min-w-0");
        builder.OpenElement(52, "button");
        builder.AddAttribute(53, "class", "btn btn-sm btn-link p-0");
        // Each lambda captures the contact of its own loop iteration, so every row's buttons act
        // on that row's Id or number.
        builder.AddAttribute(54, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ToggleFavorite(contact.Id)));
        builder.OpenElement(55, "i");
        builder.AddAttribute(56, "class", "bi " + (contact.IsFavorite ? "bi-star-fill text-warning" : "bi-star text-muted"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(57, "\n                        ");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "min-w-0");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "fw-bold small text-truncate");
        builder.AddContent(62, contact.FullName);
        builder.CloseElement();
        builder.AddMarkupContent(63, "\n                            ");
        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "text-muted");
        builder.AddAttribute(66, "style", "font-size: 0.75rem;");
        builder.AddMarkupContent(67, "<i class=\"bi bi-telephone me-1\"></i>");
        builder.AddContent(68, contact.PhoneNumber);
        if (!string.IsNullOrEmpty(contact.Company))
        {
            builder.OpenElement(69, "span");
            builder.AddAttribute(70, "class", "ms-1");
            builder.AddMarkupContent(71, "<i class=\"bi bi-building\"></i> ");
            builder.AddContent(72, contact.Company);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(73, "\n                    ");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "d-flex gap-1 flex-shrink-0");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-sm btn-success py-0 px-1");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallContact(contact.PhoneNumber)));
        builder.AddAttribute(79, "title", "Ara");
        builder.AddMarkupContent(80, "<i class=\"bi bi-telephone-fill\"></i>");
        builder.CloseElement();
        // Edit and delete are hidden for read-only users, while the call button above and the star
        // stay available.
        if (!isReadOnly)
        {
            builder.OpenElement(81, "button");
            builder.AddAttribute(82, "class", "btn btn-sm btn-outline-primary py-0 px-1");
            builder.AddAttribute(83, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OpenEditDialog(contact)));
            builder.AddAttribute(84, "title", "Duzenle");
            builder.AddMarkupContent(85, "<i class=\"bi bi-pencil\"></i>");
            builder.CloseElement();
            builder.AddMarkupContent(86, "\n                            ");
            builder.OpenElement(87, "button");
            builder.AddAttribute(88, "class", "btn btn-sm btn-outline-danger py-0 px-1");
            builder.AddAttribute(89, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteContact(contact.Id)));
            builder.AddAttribute(90, "title", "Sil");
            builder.AddMarkupContent(91, "<i class=\"bi bi-trash\"></i>");
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderDialog(RenderTreeBuilder builder)
    {
        // The backdrop is static markup, and only the close and cancel buttons set showDialog to
        // false.
        builder.AddMarkupContent(92, "<div class=\"modal-backdrop fade show\"></div>\n    ");
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "modal fade show d-block");
        builder.AddAttribute(95, "tabindex", "-1");
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "modal-dialog modal-sm modal-dialog-centered");
        builder.OpenElement(98, "div");
        builder.AddAttribute(99, "class", "modal-content");

        builder.OpenElement(100, "div");
        builder.AddAttribute(101, "class", "modal-header");
        builder.OpenElement(102, "h6");
        builder.AddAttribute(103, "class", "modal-title");
        builder.OpenElement(104, "i");
        builder.AddAttribute(105, "class", "bi " + (isEditing ? "bi-pencil" : "bi-person-plus") + " me-2");
        builder.CloseElement();
        builder.AddMarkupContent(106, "\n                        ");
        builder.AddContent(107, isEditing ? "Kisi Duzenle" : "Yeni Kisi");
        builder.CloseElement();
        builder.AddMarkupContent(108, "\n                    ");
        builder.OpenElement(109, "button");
        builder.AddAttribute(110, "type", "button");
        builder.AddAttribute(111, "class", "btn-close");
        builder.AddAttribute(112, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(113, "\n                ");
        builder.OpenElement(114, "div");
        builder.AddAttribute(115, "class", "modal-body");
        // Each RenderField call uses nine sequence numbers, seq to seq+7 plus the separator after
        // it. For example, 116 covers 116 to 123 and 124 is the separator, so the next field
        // starts at 125.
        RenderField(builder, 116, "Isim *", "text", editFullName, value => editFullName = value!);
        builder.AddMarkupContent(124, "\n                    ");
        RenderField(builder, 125, "Numara *", "text", editPhoneNumber, value => editPhoneNumber = value!);
        builder.AddMarkupContent(133, "\n                    ");
        RenderField(builder, 134, "Firma", "text", editCompany, value => editCompany = value);
        builder.AddMarkupContent(142, "\n                    ");
        RenderField(builder, 143, "E-posta", "email", editEmail, value => editEmail = value);
        builder.CloseElement();

        builder.AddMarkupContent(151, "\n                ");
        builder.OpenElement(152, "div");
        builder.AddAttribute(153, "class", "modal-footer");
        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "class", "btn btn-sm btn-secondary");
        builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseDialog));
        builder.AddContent(157, "Iptal");
        builder.CloseElement();
        builder.AddMarkupContent(158, "\n                    ");
        builder.OpenElement(159, "button");
        builder.AddAttribute(160, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveContact));
        // Disabled during a save so a second click cannot send a duplicate create or update while
        // the first is still awaiting.
        builder.AddAttribute(162, "disabled", isSaving);
        if (isSaving)
            builder.AddMarkupContent(163, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        builder.AddMarkupContent(164, "<i class=\"bi bi-check-circle me-1\"></i>Kaydet\n                    ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders a labelled input with a two-way binding to one edit field via the setter. Callers
    /// must leave eight free sequence numbers starting at seq.
    /// </summary>
    private void RenderField(RenderTreeBuilder builder, int seq, string label, string type, string? value, Action<string?> setter)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "mb-2");
        // The label is inserted as raw markup, so it must be HTML-safe text; the constant labels
        // passed here are.
        builder.AddMarkupContent(seq + 2, "<label class=\"form-label small\">" + label + "</label>\n                        ");
        builder.OpenElement(seq + 3, "input");
        builder.AddAttribute(seq + 4, "type", type);
        builder.AddAttribute(seq + 5, "class", "form-control form-control-sm");
        builder.AddAttribute(seq + 6, "value", BindConverter.FormatValue(value));
        // The binder runs on change, meaning when the input commits or loses focus, not on every
        // keystroke. It converts the text and passes it to the setter, which stores it in the
        // matching edit field.
        builder.AddAttribute(seq + 7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value));
        // Tells the renderer that the change handler updates the value attribute, so the next
        // render does not push a stale value back over what the user typed.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // isReadOnly needs the role, which the Dialer may still be loading when the panel starts.
        await PermService.LoadAsync();
        // The first fetch runs with an empty search and favourites off, so it asks GetAllAsync for
        // everything.
        await RefreshListAsync();

        // Liste bos gelirse 2sn sonra tekrar dene
        if (filteredContacts.Count == 0)
        {
            // Only one retry is made; if the second fetch is also empty, the empty-state message
            // stays until the user refreshes.
            await Task.Delay(2000);
            await RefreshListAsync();
        }
    }

    private async Task RefreshListAsync()
    {
        isLoading = true;
        // The render is forced before the await so the spinner and disabled refresh button appear
        // while the service call is pending.
        StateHasChanged();
        // Only the latest request may fill the list and end the loading state.
        var request = ++refreshRequest;
        try
        {
            // Favourites mode calls GetFavoritesAsync without the search text, so typing while
            // favourites-only is on reloads the same favourites list.
            var contacts = showFavoritesOnly
                ? await CrmContactService.GetFavoritesAsync()
                : await CrmContactService.GetAllAsync(searchQuery);
            // For example, typing "a" then "ab" starts requests 1 and 2. If request 1 finishes
            // last, refreshRequest is already 2, so its results are dropped and the list shows the
            // "ab" results.
            if (request == refreshRequest) filteredContacts = contacts;
        }
        catch (Exception ex)
        {
            if (request == refreshRequest) filteredContacts = new();
            // The error toast appears even for a superseded request, although only the latest one
            // clears the list.
            Toast.ShowError($"Kisiler yuklenemedi: {ex.Message}");
        }
        finally
        {
            if (request == refreshRequest) isLoading = false;
        }
    }

    /// <summary>
    /// Each keystroke triggers a separate reload with the current text; RefreshListAsync keeps only
    /// the latest one's results.
    /// </summary>
    private async Task OnSearch(ChangeEventArgs e)
    {
        // A null event value is treated as an empty search, which makes GetAllAsync receive "".
        searchQuery = e.Value?.ToString() ?? "";
        await RefreshListAsync();
    }

    private async Task ToggleFavorites()
    {
        // Flipping the mode keeps searchQuery, so switching back to all contacts reapplies the
        // last search text.
        showFavoritesOnly = !showFavoritesOnly;
        await RefreshListAsync();
    }

    private async Task ToggleFavorite(int id)
    {
        // The service reports success as a boolean; only on success is the list reloaded to show
        // the new star state.
        if (await CrmContactService.ToggleFavoriteAsync(id))
            await RefreshListAsync();
        else
            Toast.ShowError("Favori durumu guncellenemedi.");
    }

    private async Task CallContact(string number)
    {
        // Awaiting the callback lets the parent's handler finish before this handler completes.
        await OnCallRequested.InvokeAsync(number);
    }

    private void OpenAddDialog()
    {
        // Every edit field is reset so a cancelled or saved edit leaves nothing behind for the
        // next new contact.
        editContactId = 0;
        editFullName = "";
        editPhoneNumber = "";
        editCompany = null;
        editEmail = null;
        editIsFavorite = false;
        isEditing = false;
        showDialog = true;
    }

    private void OpenEditDialog(CrmContactSimpleDto contact)
    {
        // The values come from the list DTO shown in the row, not from a fresh fetch, so the
        // dialog edits what was last loaded.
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
        // A missing name or number makes the save do nothing, with no message, and the dialog
        // stays open.
        if (string.IsNullOrWhiteSpace(editFullName) || string.IsNullOrWhiteSpace(editPhoneNumber))
            return;

        isSaving = true;
        StateHasChanged();
        try
        {
            // Only the saved value is sanitised; editPhoneNumber keeps the text as typed while the
            // dialog is open.
            var phone = PhoneHelper.Sanitize(editPhoneNumber);
            if (isEditing)
                await CrmContactService.UpdateAsync(editContactId, editFullName, phone, editCompany, editEmail, editIsFavorite);
            else
                await CrmContactService.CreateAsync(editFullName, phone, editCompany, editEmail);

            Toast.ShowSuccess(isEditing ? "Kisi guncellendi" : "Kisi eklendi");
            // The dialog closes before the reload. If create or update throws, this is skipped and
            // the dialog stays open with the entered values so the user can retry.
            CloseDialog();
            await RefreshListAsync();
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Hata: {ex.Message}");
        }
        finally
        {
            // The flag is cleared in finally so the save button is enabled again after both
            // success and failure.
            isSaving = false;
        }
    }

    private async Task DeleteContact(int id)
    {
        // Deletion runs at once with no confirmation step, and the toast and reload only run after
        // the service call returns without throwing.
        await CrmContactService.DeleteAsync(id);
        Toast.ShowInfo("Kisi silindi");
        await RefreshListAsync();
    }

    /// <summary>
    /// Only hides the dialog and keeps the edit fields; OpenAddDialog or OpenEditDialog overwrite
    /// them next time.
    /// </summary>
    private void CloseDialog() => showDialog = false;
}
