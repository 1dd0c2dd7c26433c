/*
 * Shows a modal dialog that edits one SIP gateway record, either new or existing, and sends it to
 * a REST backend over HttpClient. A parent opens it through OpenForCreate or OpenForEdit, which
 * reset the shared state (model, selectedCodecs, line lists, mode flags) and make it visible.
 * BuildRenderTree then draws the dialog by hand from that state, and each input writes back into
 * the model, the codec list or a line object. On submit, HandleSubmit checks two fields and then
 * PUTs or POSTs; when the request fails or throws, it stores a copy through ILocalRepository
 * instead and still closes and raises OnSaved. In edit mode the gateway's lines are loaded, added
 * and deleted one at a time through line endpoints, while in create mode they are gathered locally
 * and sent inside the create request.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Globalization;
using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;
using CallCenter.Windows.Services;

namespace CallCenter.Windows.Pages;

/// <summary>
/// Modal form component for creating and editing SIP Gateway accounts.
/// Supports listing, adding, and removing SIP lines (dahili hatlar).
/// Backend API is source of truth; saves to the local buffer when the API call fails.
/// </summary>
public class SipAccountForm : ComponentBase
{
    #region Parameters

    /// <summary>
    /// Raised after a save has either reached the backend or been queued locally, always after
    /// isVisible has been cleared; it is not raised when validation fails or when local buffering
    /// also throws.
    /// </summary>
    [Parameter] public EventCallback OnSaved { get; set; }

    #endregion

    #region Services

    /// <summary>
    /// Only CustomerId is read from this service, in the create request, where a missing value
    /// becomes 0 through GetValueOrDefault.
    /// </summary>
    [Inject] private WindowsPermissionService PermService { get; set; } = default!;
    /// <summary>
    /// All request paths are relative (for example "api/sipaccounts"), so this client needs a
    /// BaseAddress for them to resolve.
    /// </summary>
    [Inject] private HttpClient HttpClient { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    /// <summary>
    /// Receives the offline copy written by SaveToLocalBuffer whenever a create or update cannot be
    /// confirmed by the backend.
    /// </summary>
    [Inject] private ILocalRepository LocalRepo { get; set; } = default!;

    #endregion

    #region Parameters

    // OnDelete: callback ile ust bilesene backend id'si tasiyan kayit gonderilir
    [Parameter] public EventCallback<LocalSipAccount> OnDelete { get; set; }

    #endregion

    #region State

    /// <summary>
    /// When false, BuildRenderTree returns before emitting anything, so the whole modal and its
    /// backdrop disappear; Close and a finished save clear it.
    /// </summary>
    private bool isVisible;
    /// <summary>
    /// Chooses PUT versus POST in HandleSubmit, the title and icon, whether the delete button
    /// shows, and whether the lines section uses createLines or editLines.
    /// </summary>
    private bool isEditMode;
    /// <summary>
    /// Shared by the gateway save and the gateway delete; while true, both the submit button and
    /// the confirm-delete button render as disabled.
    /// </summary>
    private bool isSaving;
    /// <summary>
    /// Shown as a red alert at the top of the modal body; set by validation, gateway delete, save
    /// and line-add failures, and cleared when the dialog is reopened or a save starts.
    /// </summary>
    private string? errorMessage;
    /// <summary>
    /// Holds the backend id in edit mode and null in create mode; HandleSubmit, ConfirmDelete, the
    /// line endpoints and the offline copy all depend on it.
    /// </summary>
    private int? editingBackendId;
    /// <summary>
    /// While true, the modal body shows the delete confirmation instead of the fields; the footer
    /// buttons stay as they are.
    /// </summary>
    private bool showDeleteConfirm;

    // Load lines
    private List<SipLineListDto> editLines = new();
    /// <summary>
    /// Set around the line fetch so RenderFields shows a spinner instead of the line list while the
    /// request is in flight.
    /// </summary>
    private bool isLoadingLines;

    // Create: dahili hat listesi
    private List<SipLineCreateDto> createLines = new();

    // Edit: hat ekleme
    private bool showAddLineForm;
    /// <summary>
    /// Replaced with a fresh object each time the add-line form opens, so values typed into a
    /// cancelled form do not reappear.
    /// </summary>
    private SipLineCreateDto newLine = new();
    /// <summary>
    /// Disables the delete buttons on existing lines and the add-line save button while one line
    /// request is running.
    /// </summary>
    private bool isSavingLine;

    /// <summary>
    /// These exact lowercase strings are what gets stored in the JSON codec list, so changing one
    /// changes the saved data.
    /// </summary>
    private const string CodecOpus  = "opus";
    private const string CodecG722  = "g722";
    private const string CodecPcmu  = "pcmu";
    private const string CodecPcma  = "pcma";

    /// <summary>
    /// Replaced wholesale by OpenForCreate and OpenForEdit; because EditForm receives it as Model,
    /// a new instance also gives the form a new EditContext.
    /// </summary>
    private SipAccountFormModel model = new();
    /// <summary>
    /// Keeps codecs in the order they were ticked, which is the order written to PreferredCodecs;
    /// it is mirrored into the model after each toggle.
    /// </summary>
    private List<string> selectedCodecs = new();

    /// <summary>
    /// Form-side copy of a gateway that feeds both request DTOs and the offline record; its
    /// defaults (port 5060, UDP, active) match the values OpenForCreate sets explicitly.
    /// </summary>
    private class SipAccountFormModel
    {
        public string Name { get; set; } = string.Empty;
        public string Server { get; set; } = string.Empty;
        public int Port { get; set; } = 5060;
        public string? Domain { get; set; }
        public string Transport { get; set; } = "UDP";
        public string? WsUri { get; set; }
        public bool UseSrtp { get; set; }
        public string? StunServer { get; set; }
        public string? TurnServer { get; set; }
        public string? TurnUsername { get; set; }
        public string? TurnPassword { get; set; }
        /// <summary>
        /// JSON array text of codec names, or null when none are selected; it is written only by
        /// ToggleCodec and read back by LoadCodecsFromModel.
        /// </summary>
        public string? PreferredCodecs { get; set; }
        /// <summary>
        /// The fields below label 0 as "varsayilan"; no range check is done here, so any int the
        /// number input accepts is sent as is.
        /// </summary>
        public int JitterBufferMinMs { get; set; }
        public int JitterBufferMaxMs { get; set; }
        public bool IsDefault { get; set; }
        public bool IsActive { get; set; } = true;
    }

    #endregion

    #region Event handlers for Checkboxes

    /// <summary>
    /// A checkbox change event carries a bool Value, which the cast unwraps; each handler pins one
    /// codec constant so the markup can bind a plain method.
    /// </summary>
    private void ToggleOpus(ChangeEventArgs e) => ToggleCodec(CodecOpus, (bool)e.Value!);
    private void ToggleG722(ChangeEventArgs e) => ToggleCodec(CodecG722, (bool)e.Value!);
    private void TogglePcmu(ChangeEventArgs e) => ToggleCodec(CodecPcmu, (bool)e.Value!);
    private void TogglePcma(ChangeEventArgs e) => ToggleCodec(CodecPcma, (bool)e.Value!);

    /// <summary>
    /// Drives the checked state of each codec checkbox on every render, so the boxes always reflect
    /// selectedCodecs rather than the browser's own state.
    /// </summary>
    private bool IsCodecSelected(string codec) => selectedCodecs.Contains(codec);

    /// <summary>
    /// Adds the codec at the end when ticked and removes it when unticked, then re-serializes the
    /// whole list. Example: ticking PCMU and then Opus stores ["pcmu","opus"]; unticking both
    /// stores null rather than "[]".
    /// </summary>
    private void ToggleCodec(string codec, bool selected)
    {
        // The Contains check keeps a repeated ticked event from adding the same codec twice.
        if (selected && !selectedCodecs.Contains(codec))
        {
            selectedCodecs.Add(codec);
        }
        else if (!selected)
        {
            selectedCodecs.Remove(codec);
        }

        model.PreferredCodecs = selectedCodecs.Count > 0
            ? JsonSerializer.Serialize(selectedCodecs)
            : null;
    }

    /// <summary>
    /// Rebuilds selectedCodecs from the model's JSON text when the dialog opens; empty, whitespace,
    /// JSON null or unparsable text all yield an empty list. model.PreferredCodecs itself is left
    /// untouched, so its text is sent back unchanged unless a codec box is toggled.
    /// </summary>
    private void LoadCodecsFromModel()
    {
        selectedCodecs = new();
        if (!string.IsNullOrWhiteSpace(model.PreferredCodecs))
        {
            try
            {
                selectedCodecs = JsonSerializer.Deserialize<List<string>>(model.PreferredCodecs) ?? new();
            }
            catch { selectedCodecs = new(); }
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Resets everything that a create needs (mode, id, local lines, fresh model with defaults,
    /// codec list, error) and shows the dialog; StateHasChanged is called because this runs from a
    /// parent call, not from the component's own event.
    /// </summary>
    public void OpenForCreate()
    {
        isEditMode = false;
        editingBackendId = null;
        // Lines from a previous create are dropped so they cannot leak into the next POST.
        createLines = new();
        model = new SipAccountFormModel
        {
            Port = 5060,
            Transport = "UDP",
            IsActive = true
        };
        LoadCodecsFromModel();
        errorMessage = null;
        isVisible = true;
        StateHasChanged();
    }

    /// <summary>
    /// Copies the list item into a new model, shows the dialog at once, then awaits the line fetch,
    /// which renders its own spinner and result. TurnUsername and TurnPassword are not among the
    /// copied fields, so they start null in the form.
    /// </summary>
    public async void OpenForEdit(SipAccountListDto sip)
    {
        isEditMode = true;
        editingBackendId = sip.Id;
        editLines = new();
        // The add-line panel from a previous edit is closed so it does not reappear for a
        // different gateway.
        showAddLineForm = false;

        model = new SipAccountFormModel
        {
            Name = sip.Name,
            Server = sip.Server,
            Port = sip.Port,
            Domain = sip.Domain,
            Transport = sip.Transport ?? "UDP",
            WsUri = sip.WsUri,
            UseSrtp = sip.UseSrtp,
            StunServer = sip.StunServer,
            TurnServer = sip.TurnServer,
            PreferredCodecs = sip.PreferredCodecs,
            JitterBufferMinMs = sip.JitterBufferMinMs,
            JitterBufferMaxMs = sip.JitterBufferMaxMs,
            IsDefault = sip.IsDefault,
            IsActive = sip.IsActive
        };
        LoadCodecsFromModel();
        errorMessage = null;
        isVisible = true;
        // This render happens before the await below, so the modal is visible while the lines are
        // still being requested.
        StateHasChanged();

        // Hatlari yukle
        await LoadLinesAsync(sip.Id);
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Hides the dialog and the two sub-panels but keeps the model and lines; the next Open call
    /// rebuilds them.
    /// </summary>
    private void Close()
    {
        isVisible = false;
        showDeleteConfirm = false;
        showAddLineForm = false;
    }

    private void ShowDeleteConfirm()
    {
        showDeleteConfirm = true;
        StateHasChanged();
    }

    /// <summary>
    /// Does not call the API itself: it hands the parent a LocalSipAccount whose only set value is
    /// the backend id and waits for the parent's handler. If that handler throws, the message is
    /// shown and the confirmation stays open; in create mode the method does nothing.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (!editingBackendId.HasValue) return;

        isSaving = true;
        try
        {
            await OnDelete.InvokeAsync(new LocalSipAccount
            {
                BackendSipAccountId = editingBackendId
            });
            // Reached only when the parent's handler completes without throwing; OnSaved is not
            // raised on this path.
            isVisible = false;
            showDeleteConfirm = false;
        }
        catch (Exception ex)
        {
            errorMessage = $"Silme hatasi: {ex.Message}";
        }
        finally
        {
            isSaving = false;
        }
    }

    /// <summary>
    /// Saves the form in three outcomes. A success status shows a success toast; any other status
    /// queues a local copy and shows a warning; an exception queues a local copy too. All three
    /// close the dialog and raise OnSaved, and only a failure to queue leaves it open with an
    /// error. Example: editing gateway 7 sends PUT api/sipaccounts/7.
    /// </summary>
    private async Task HandleSubmit()
    {
        isSaving = true;
        errorMessage = null;

        try
        {
            // These two checks return early without a request; finally still resets isSaving, and
            // the dialog stays open showing the message.
            if (string.IsNullOrWhiteSpace(model.Name))
            {
                errorMessage = "Gateway adi zorunludur.";
                return;
            }

            if (string.IsNullOrWhiteSpace(model.Server))
            {
                errorMessage = "Sunucu adresi zorunludur.";
                return;
            }

            // Edit mode always has an id from OpenForEdit, so this branch is the PUT path;
            // otherwise the form creates a new gateway.
            if (isEditMode && editingBackendId.HasValue)
            {
                // The update request carries no lines and no customer id; lines of an existing
                // gateway are changed only through the separate line endpoints.
                var dto = new SipAccountUpdateDto
                {
                    Name = model.Name,
                    Server = model.Server,
                    Port = model.Port,
                    Domain = model.Domain,
                    Transport = model.Transport,
                    WsUri = model.WsUri,
                    UseSrtp = model.UseSrtp,
                    StunServer = model.StunServer,
                    TurnServer = model.TurnServer,
                    TurnUsername = model.TurnUsername,
                    TurnPassword = model.TurnPassword,
                    PreferredCodecs = model.PreferredCodecs,
                    JitterBufferMinMs = model.JitterBufferMinMs,
                    JitterBufferMaxMs = model.JitterBufferMaxMs,
                    IsDefault = model.IsDefault,
                    IsActive = model.IsActive
                };

                // A non-success status does not throw here; it is handled in the else branch below
                // by buffering the update.
                var response = await HttpClient.PutAsJsonAsync($"api/sipaccounts/{editingBackendId.Value}", dto);
                if (response.IsSuccessStatusCode)
                {
                    Toast.ShowSuccess("Gateway guncellendi.");
                }
                else
                {
                    await SaveToLocalBuffer("Update");
                    Toast.ShowWarning("Gateway guncellendi (cevrimdisi kuyruga eklendi).");
                }
            }
            else
            {
                // The create request includes the lines gathered in the dialog, so a gateway and
                // its lines are sent in one POST.
                var dto = new SipAccountCreateDto
                {
                    Name = model.Name,
                    Server = model.Server,
                    Port = model.Port,
                    Domain = model.Domain,
                    Transport = model.Transport,
                    WsUri = model.WsUri,
                    UseSrtp = model.UseSrtp,
                    StunServer = model.StunServer,
                    TurnServer = model.TurnServer,
                    TurnUsername = model.TurnUsername,
                    TurnPassword = model.TurnPassword,
                    PreferredCodecs = model.PreferredCodecs,
                    JitterBufferMinMs = model.JitterBufferMinMs,
                    JitterBufferMaxMs = model.JitterBufferMaxMs,
                    IsDefault = model.IsDefault,
                    CustomerId = PermService.CustomerId.GetValueOrDefault(),
                    Lines = createLines.Count > 0 ? createLines : null
                };

                var response = await HttpClient.PostAsJsonAsync("api/sipaccounts", dto);
                if (response.IsSuccessStatusCode)
                {
                    Toast.ShowSuccess("Gateway basariyla eklendi.");
                }
                else
                {
                    await SaveToLocalBuffer("Create");
                    Toast.ShowWarning("Gateway eklendi (cevrimdisi kuyruga eklendi).");
                }
            }

            // Reached for both a confirmed and a locally queued save; the dialog is hidden before
            // the parent's callback runs.
            isVisible = false;
            await OnSaved.InvokeAsync();
        }
        catch (Exception ex)
        {
            // Nested try: the exception that reached here is shown to the user only if writing the
            // offline copy also fails.
            try
            {
                // In edit mode the queued copy keeps editingBackendId, and in create mode that id
                // is null.
                await SaveToLocalBuffer(isEditMode ? "Update" : "Create");
                Toast.ShowWarning("API erisilemedi, lokal kuyruga kaydedildi.");
                isVisible = false;
                await OnSaved.InvokeAsync();
            }
            catch
            {
                errorMessage = $"Hata: {ex.Message}";
            }
        }
        finally
        {
            isSaving = false;
        }
    }

    #endregion

    #region Line Methods

    /// <summary>
    /// The channel number defaults to the highest one so far + 1. Removing a line does not
    /// renumber the others. For example, with lines 1, 2, 3, removing the first leaves channels
    /// 2 and 3, and the next line added gets 4.
    /// </summary>
    private void AddCreateLine()
    {
        // Worked case for an empty list: DefaultIfEmpty yields 0, so the first line gets channel
        // 1. Username and password start empty and are not checked before the POST.
        createLines.Add(new SipLineCreateDto
        {
            ChannelNumber = createLines.Select(l => l.ChannelNumber).DefaultIfEmpty().Max() + 1,
            Username = string.Empty,
            Password = string.Empty
        });
    }

    private void RemoveCreateLine(int index)
    {
        // Ignores an index outside the list, for example one captured by a row button rendered
        // before an earlier removal.
        if (index >= 0 && index < createLines.Count)
            createLines.RemoveAt(index);
    }

    /// <summary>
    /// Fetches the lines of one gateway into editLines, rendering once before the request so the
    /// spinner shows and once after it ends.
    /// </summary>
    private async Task LoadLinesAsync(int sipAccountId)
    {
        isLoadingLines = true;
        StateHasChanged();

        try
        {
            // GetFromJsonAsync throws on a non-success status, so HTTP errors land in the catch
            // below along with network and JSON errors.
            var lines = await HttpClient.GetFromJsonAsync<List<SipLineListDto>>(
                $"api/sipaccounts/{sipAccountId}/lines");
            editLines = lines ?? new();
        }
        catch
        {
            // Any failure leaves an empty list, which renders as the "no lines found" message
            // rather than an error.
            editLines = new();
        }
        finally
        {
            isLoadingLines = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// Suggests the next channel as the highest loaded channel + 1. With channels 2 and 3 loaded
    /// it suggests 4.
    /// </summary>
    private void ShowAddLineForm()
    {
        // Example with no lines loaded: the suggestion is 0 + 1, so channel 1.
        newLine = new SipLineCreateDto
        {
            ChannelNumber = editLines.Select(l => l.ChannelNumber).DefaultIfEmpty().Max() + 1,
            Username = string.Empty,
            Password = string.Empty
        };
        showAddLineForm = true;
    }

    /// <summary>
    /// Posts one line to the gateway being edited; username and password are required, while
    /// channel and description are sent as entered. Failures are shown in the modal's error alert
    /// and keep the add-line panel open.
    /// </summary>
    private async Task AddLineToGatewayAsync()
    {
        if (!editingBackendId.HasValue) return;

        if (string.IsNullOrWhiteSpace(newLine.Username))
        {
            errorMessage = "Hat kullanici adi zorunludur.";
            return;
        }

        if (string.IsNullOrWhiteSpace(newLine.Password))
        {
            errorMessage = "Hat sifresi zorunludur.";
            return;
        }

        isSavingLine = true;
        try
        {
            var response = await HttpClient.PostAsJsonAsync(
                $"api/sipaccounts/{editingBackendId.Value}/lines", newLine);

            if (response.IsSuccessStatusCode)
            {
                Toast.ShowSuccess("Hat eklendi.");
                showAddLineForm = false;
                errorMessage = null;
                // The list is fetched again rather than appending newLine, so the new row has the
                // Id that DeleteLineAsync later needs.
                await LoadLinesAsync(editingBackendId.Value);
            }
            else
            {
                errorMessage = "Hat ekleme basarisiz.";
            }
        }
        catch (Exception ex)
        {
            errorMessage = $"Hat ekleme hatasi: {ex.Message}";
        }
        finally
        {
            isSavingLine = false;
        }
    }

    /// <summary>
    /// Deletes one line by its own id, with no confirmation step; results go to toasts rather than
    /// to the modal's error alert, and on success the list is refetched.
    /// </summary>
    private async Task DeleteLineAsync(int lineId)
    {
        isSavingLine = true;
        try
        {
            var response = await HttpClient.DeleteAsync($"api/sipaccounts/lines/{lineId}");
            if (response.IsSuccessStatusCode)
            {
                Toast.ShowSuccess("Hat silindi.");
                // Guard for the case where the dialog is no longer tied to a gateway; the delete
                // itself does not need the gateway id.
                if (editingBackendId.HasValue)
                    await LoadLinesAsync(editingBackendId.Value);
            }
            else
            {
                Toast.ShowError("Hat silme basarisiz.");
            }
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Hat silme hatasi: {ex.Message}");
        }
        finally
        {
            isSavingLine = false;
        }
    }

    #endregion

    #region Offline Buffer

    /// <summary>
    /// A new Uid is generated on every call, so each failed save adds a separate queued record.
    /// Username and Password are stored empty because the form has no account-level credentials.
    /// For a create, BackendSipAccountId is null and the form's lines are kept with it.
    /// </summary>
    private async Task SaveToLocalBuffer(string operation)
    {
        // Every form field is copied, including TURN credentials typed in the dialog; only the
        // gateway-level Username and Password are blank.
        var localSip = new LocalSipAccount
        {
            Uid = Guid.NewGuid(),
            Name = model.Name,
            Server = model.Server,
            Port = model.Port,
            Domain = model.Domain,
            Username = string.Empty,
            Password = string.Empty,
            Transport = model.Transport,
            WsUri = model.WsUri,
            UseSrtp = model.UseSrtp,
            StunServer = model.StunServer,
            TurnServer = model.TurnServer,
            TurnUsername = model.TurnUsername,
            TurnPassword = model.TurnPassword,
            PreferredCodecs = model.PreferredCodecs,
            JitterBufferMinMs = model.JitterBufferMinMs,
            JitterBufferMaxMs = model.JitterBufferMaxMs,
            IsDefault = model.IsDefault,
            IsActive = model.IsActive,
            IsSyncedToBackend = false,
            BackendSipAccountId = editingBackendId,
            Lines = editingBackendId is null && createLines.Count > 0 ? JsonSerializer.Serialize(createLines) : null,
            CreatedAt = DateTime.UtcNow
        };

        await LocalRepo.SaveSipAccountAsync(localSip);
    }

    #endregion

    #region Rendering

    /// <summary>
    /// Builds the dialog by hand with literal sequence numbers, which the renderer uses to match
    /// frames between renders; these numbers must stay constant and unique at each level. The "show
    /// d-block" classes display the modal directly, so visibility depends only on isVisible.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!isVisible) return;

        builder.AddMarkupContent(0, "<div class=\"modal-backdrop fade show\"></div>");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal fade show d-block");
        builder.AddAttribute(3, "tabindex", "-1");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-dialog modal-dialog-centered modal-lg");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "modal-content");

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-header");
        builder.OpenElement(10, "h5");
        builder.AddAttribute(11, "class", "modal-title");
        builder.OpenElement(12, "i");
        // The title and icon switch together between edit mode and create mode.
        builder.AddAttribute(13, "class", $"bi {(isEditMode ? "bi-pencil" : "bi-router")} me-2");
        builder.CloseElement();
        builder.AddContent(14, isEditMode ? "Gateway Duzenle" : "Yeni Gateway");
        builder.CloseElement();
        builder.OpenElement(15, "button");
        builder.AddAttribute(16, "type", "button");
        builder.AddAttribute(17, "class", "btn-close");
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.CloseElement();
        builder.CloseElement();

        // EditForm owns the submit event: the footer's submit button triggers it, and HandleSubmit
        // runs only when the form's validation passes.
        builder.OpenComponent<EditForm>(19);
        builder.AddComponentParameter(20, "Model", model);
        builder.AddComponentParameter(21, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, HandleSubmit));
        // The EditContext argument is ignored; the lambda returns RenderFormContent as a
        // RenderFragment that reads component fields directly.
        builder.AddComponentParameter(22, "ChildContent", (RenderFragment<EditContext>)(context => RenderFormContent));
        builder.CloseComponent();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Renders the body and footer inside EditForm: the error alert, then either the delete
    /// confirmation or the fields, then Iptal, Sil (edit mode only) and the submit button.
    /// </summary>
    private void RenderFormContent(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal-body");
        if (!string.IsNullOrEmpty(errorMessage))
        {
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "alert alert-danger py-2 small");
            builder.AddContent(5, errorMessage);
            builder.CloseElement();
        }

        if (showDeleteConfirm)
        {
            // Each branch gets its own region so the helper can number its frames from 0 without
            // clashing with this method's numbers.
            builder.OpenRegion(6);
            RenderDeleteConfirm(builder);
            builder.CloseRegion();
        }
        else
        {
            builder.OpenRegion(7);
            RenderFields(builder);
            builder.CloseRegion();
        }
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "modal-footer");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "type", "button");
        builder.AddAttribute(12, "class", "btn btn-secondary btn-sm");
        // Cancel goes through Close, so the model survives until the next Open call replaces it.
        builder.AddAttribute(13, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(14, "Iptal");
        builder.CloseElement();

        if (isEditMode)
        {
            builder.OpenElement(15, "button");
            builder.AddAttribute(16, "type", "button");
            builder.AddAttribute(17, "class", "btn btn-danger btn-sm");
            // Sil only opens the confirmation; the delete itself waits for the second button in
            // RenderDeleteConfirm.
            builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowDeleteConfirm));
            builder.AddMarkupContent(19, "<i class=\"bi bi-trash me-1\"></i>Sil");
            builder.CloseElement();
        }

        builder.OpenElement(20, "button");
        builder.AddAttribute(21, "type", "submit");
        builder.AddAttribute(22, "class", "btn btn-primary btn-sm");
        // A false value makes the renderer omit the disabled attribute, so the button is enabled
        // when nothing is saving.
        builder.AddAttribute(23, "disabled", isSaving);
        if (isSaving)
        {
            builder.AddMarkupContent(24, "<span class=\"spinner-border spinner-border-sm me-1\"></span>");
        }
        builder.AddMarkupContent(25, "<i class=\"bi bi-check-lg me-1\"></i>Kaydet");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Asks for confirmation using the gateway name from the model; AddContent HTML-encodes that
    /// name. Vazgec only clears the flag, so the fields come back with their edits intact.
    /// </summary>
    private void RenderDeleteConfirm(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "alert alert-warning py-3 small");
        builder.AddMarkupContent(2, "<i class=\"bi bi-exclamation-triangle me-2\"></i>");
        builder.OpenElement(3, "strong");
        builder.AddContent(4, $"'{model.Name}'");
        builder.CloseElement();
        builder.AddContent(5, " gateway'i silmek istediginize emin misiniz?");

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "mt-3");
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn btn-sm btn-secondary me-2");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showDeleteConfirm = false));
        builder.AddContent(12, "Vazgec");
        builder.CloseElement();
        builder.OpenElement(13, "button");
        builder.AddAttribute(14, "type", "button");
        builder.AddAttribute(15, "class", "btn btn-sm btn-danger");
        builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        // Disabled while any save or delete is running, so one click cannot start a second delete.
        builder.AddAttribute(17, "disabled", isSaving);
        builder.AddContent(18, "Evet, Sil");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Lays out the gateway fields in sections; each helper call gets its own sequence number and
    /// opens a region, so helpers can reuse their own inner numbering.
    /// </summary>
    private void RenderFields(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-3");
        RenderTextField(builder, 2, "col-md-12", "Gateway Adi", model.Name, v => model.Name = v!, () => model.Name,
            placeholder: "Ornek: Ofis Gateway", withValidation: true);
        builder.CloseElement();

        // Sunucu bilgileri
        RenderSectionTitle(builder, 3, "bi-hdd-network", "Sunucu Bilgileri");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row g-3");
        RenderTextField(builder, 6, "col-md-6", "Sunucu Adresi", model.Server, v => model.Server = v!, () => model.Server,
            placeholder: "sip.example.com", withValidation: true);
        // The port comes from a plain number input; there is no range check here, so values
        // outside 1–65535 are sent as typed.
        RenderNumberField(builder, 7, "col-md-3", "Port", model.Port, v => model.Port = v, () => model.Port);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-md-3");
        builder.AddMarkupContent(10, "<label class=\"form-label small\">Transport</label>");
        // The selected transport is stored as the option text, one of UDP, TCP, TLS or WSS.
        builder.OpenComponent<InputSelect<string>>(11);
        builder.AddComponentParameter(12, "class", "form-select form-select-sm");
        builder.AddComponentParameter(13, "Value", model.Transport);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, v => model.Transport = v));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => model.Transport));
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(options =>
        {
            options.AddMarkupContent(0,
                "<option value=\"UDP\">UDP</option><option value=\"TCP\">TCP</option>" +
                "<option value=\"TLS\">TLS</option><option value=\"WSS\">WSS</option>");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "row g-3 mt-1");
        RenderTextField(builder, 19, "col-md-6", "Domain (Opsiyonel)", model.Domain, v => model.Domain = v, () => model.Domain,
            placeholder: "");
        // The hint only describes a fallback; nothing in this form fills the URI when it is left
        // blank.
        RenderTextField(builder, 20, "col-md-6", "WebSocket URI", model.WsUri, v => model.WsUri = v, () => model.WsUri,
            placeholder: "wss://sip.example.com:8089/ws", hint: "Bos birakilirsa: wss://sunucu:8089/ws");
        builder.CloseElement();

        // Guvenlik
        RenderSectionTitle(builder, 21, "bi-shield-lock", "Guvenlik");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "row g-3");
        RenderCheckboxField(builder, 24, "useSrtp", "SRTP (Sifrelenmis Ses)", model.UseSrtp, v => model.UseSrtp = v, () => model.UseSrtp);
        RenderCheckboxField(builder, 25, "isActive", "Aktif", model.IsActive, v => model.IsActive = v, () => model.IsActive);
        RenderCheckboxField(builder, 26, "isDefault", "Varsayilan", model.IsDefault, v => model.IsDefault = v, () => model.IsDefault);
        builder.CloseElement();

        // NAT/STUN
        RenderSectionTitle(builder, 27, "bi-globe", "NAT/STUN (Opsiyonel)");
        builder.OpenElement(28, "div");
        builder.AddAttribute(29, "class", "row g-3");
        RenderTextField(builder, 30, "col-md-6", "STUN Sunucusu", model.StunServer, v => model.StunServer = v, () => model.StunServer,
            placeholder: "stun.l.google.com:19302");
        RenderTextField(builder, 31, "col-md-6", "TURN Sunucusu", model.TurnServer, v => model.TurnServer = v, () => model.TurnServer,
            placeholder: "turn.example.com:3478");
        RenderTextField(builder, 32, "col-md-6", "TURN Kullanici Adi", model.TurnUsername, v => model.TurnUsername = v, () => model.TurnUsername,
            placeholder: "");
        RenderTextField(builder, 33, "col-md-6", "TURN Sifresi", model.TurnPassword, v => model.TurnPassword = v, () => model.TurnPassword,
            inputType: "password");
        builder.CloseElement();

        // Hatlar
        RenderSectionTitle(builder, 34, "bi-telephone", "Hatlar (SIP Lines)");
        // Create mode edits the local createLines list; edit mode shows a spinner while lines load
        // and then the backend list.
        if (!isEditMode)
        {
            builder.OpenRegion(35);
            RenderCreateLines(builder);
            builder.CloseRegion();
        }
        else if (isLoadingLines)
        {
            builder.AddMarkupContent(36,
                "<div class=\"text-center py-3\"><div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div>" +
                "<small class=\"ms-2 text-muted\">Hatlar yukleniyor...</small></div>");
        }
        else
        {
            builder.OpenRegion(37);
            RenderEditLines(builder);
            builder.CloseRegion();
        }

        // Codec tercihleri
        RenderSectionTitle(builder, 38, "bi-soundwave", "Codec Tercihleri (Opsiyonel)");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "row g-3");
        builder.OpenElement(41, "div");
        builder.AddAttribute(42, "class", "col-md-12");
        builder.AddMarkupContent(43, "<label class=\"form-label small\">Codec Oncelik Sirasi</label>");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "d-flex gap-3 flex-wrap");
        // The checkboxes are always laid out in this fixed order, while the saved priority follows
        // the order in which they were ticked.
        RenderCodecCheckbox(builder, 46, "codecOpus", "Opus", CodecOpus, ToggleOpus);
        RenderCodecCheckbox(builder, 47, "codecG722", "G.722", CodecG722, ToggleG722);
        RenderCodecCheckbox(builder, 48, "codecPcmu", "PCMU (G.711u)", CodecPcmu, TogglePcmu);
        RenderCodecCheckbox(builder, 49, "codecPcma", "PCMA (G.711a)", CodecPcma, TogglePcma);
        builder.CloseElement();
        builder.CloseElement();
        RenderNumberField(builder, 50, "col-md-6", "Jitter Buffer Min (ms)", model.JitterBufferMinMs,
            v => model.JitterBufferMinMs = v, () => model.JitterBufferMinMs, hint: "0 = varsayilan");
        RenderNumberField(builder, 51, "col-md-6", "Jitter Buffer Max (ms)", model.JitterBufferMaxMs,
            v => model.JitterBufferMaxMs = v, () => model.JitterBufferMaxMs, hint: "0 = varsayilan");
        builder.CloseElement();
    }

    /// <summary>
    /// Edits the lines that will go into the create request; each row writes straight into its
    /// SipLineCreateDto on change. Rows share sequence numbers and have no key, so the renderer
    /// matches them by position.
    /// </summary>
    private void RenderCreateLines(RenderTreeBuilder builder)
    {
        if (createLines.Count == 0)
        {
            builder.AddMarkupContent(0,
                "<div class=\"text-center text-muted py-3 border rounded\"><small>Henuz hat eklenmedi. " +
                "Gateway olusturulduktan sonra da hat ekleyebilirsiniz.</small></div>");
        }
        else
        {
            for (var i = 0; i < createLines.Count; i++)
            {
                var line = createLines[i];
                // The for variable is shared across iterations, so this copy gives each remove
                // button its own index; without it every button would see the final value of i.
                var index = i;

                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "border rounded p-2 mb-2");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "d-flex justify-content-between align-items-center mb-2");
                builder.OpenElement(5, "small");
                builder.AddAttribute(6, "class", "fw-medium");
                // The heading shows the row position, not the channel; after removing row 1, the
                // row for channel 2 is labelled "Hat 1".
                builder.AddContent(7, $"Hat {index + 1}");
                builder.CloseElement();
                builder.OpenElement(8, "button");
                builder.AddAttribute(9, "type", "button");
                builder.AddAttribute(10, "class", "btn btn-outline-danger btn-sm py-0 px-1");
                builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCreateLine(index)));
                builder.AddMarkupContent(12, "<i class=\"bi bi-x\"></i>");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(13, "div");
                builder.AddAttribute(14, "class", "row g-2");
                // Text that does not parse as an int keeps the previous channel, so clearing the
                // box leaves channel 3 as 3.
                RenderLineInput(builder, 15, "col-md-2", "Kanal", "number", line.ChannelNumber,
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e =>
                        line.ChannelNumber = int.TryParse(e.Value?.ToString(), out var channel) ? channel : line.ChannelNumber));
                RenderLineInput(builder, 16, "col-md-4", "Kullanici Adi", "text", line.Username,
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => line.Username = e.Value?.ToString() ?? string.Empty));
                RenderLineInput(builder, 17, "col-md-3", "Sifre", "password", line.Password,
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => line.Password = e.Value?.ToString() ?? string.Empty));
                RenderLineInput(builder, 18, "col-md-3", "Aciklama", "text", line.Description,
                    EventCallback.Factory.Create<ChangeEventArgs>(this, e => line.Description = e.Value?.ToString()));
                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.OpenElement(19, "button");
        builder.AddAttribute(20, "type", "button");
        builder.AddAttribute(21, "class", "btn btn-outline-primary btn-sm mt-1");
        builder.AddAttribute(22, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddCreateLine));
        builder.AddMarkupContent(23, "<i class=\"bi bi-plus-lg me-1\"></i>Hat Ekle");
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the backend lines with status, description and assignee, followed by the optional
    /// add-line panel and a button that opens it.
    /// </summary>
    private void RenderEditLines(RenderTreeBuilder builder)
    {
        if (editLines.Count == 0)
        {
            builder.AddMarkupContent(0,
                "<div class=\"text-center text-muted py-3 border rounded\"><small>Bu gateway'e ait hat bulunamadi.</small></div>");
        }
        else
        {
            foreach (var line in editLines)
            {
                builder.OpenElement(1, "div");
                builder.AddAttribute(2, "class", "border rounded p-2 mb-2");
                builder.OpenElement(3, "div");
                builder.AddAttribute(4, "class", "d-flex justify-content-between align-items-center mb-1");
                builder.OpenElement(5, "small");
                builder.AddAttribute(6, "class", "fw-medium");
                builder.AddContent(7, $"Kanal {line.ChannelNumber} — {line.Username}");
                builder.CloseElement();
                builder.OpenElement(8, "div");
                builder.OpenElement(9, "span");
                builder.AddAttribute(10, "class",
                    $"badge {(line.IsActive ? "bg-success-subtle text-success" : "bg-secondary-subtle text-secondary")} me-1");
                builder.AddContent(11, line.IsActive ? "Aktif" : "Pasif");
                builder.CloseElement();
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "class", "btn btn-outline-danger btn-sm py-0 px-1");
                // The foreach variable is scoped per iteration, so each delete button captures its
                // own line id.
                builder.AddAttribute(15, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteLineAsync(line.Id)));
                builder.AddAttribute(16, "disabled", isSavingLine);
                builder.AddMarkupContent(17, "<i class=\"bi bi-trash\"></i>");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                if (!string.IsNullOrEmpty(line.Description))
                {
                    builder.OpenElement(18, "small");
                    builder.AddAttribute(19, "class", "text-muted");
                    builder.AddContent(20, line.Description);
                    builder.CloseElement();
                }

                if (!string.IsNullOrEmpty(line.AssignedPersonnelName))
                {
                    builder.OpenElement(21, "small");
                    builder.AddAttribute(22, "class", "text-muted d-block");
                    builder.AddContent(23, $"Atanan: {line.AssignedPersonnelName}");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }

        if (showAddLineForm)
        {
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "border border-primary rounded p-2 mb-2");
            builder.OpenElement(26, "div");
            builder.AddAttribute(27, "class", "row g-2");
            // Uses invariant-culture binders with twoWay, so the typed value is parsed back into
            // newLine and the input stays in sync with it.
            RenderLineInput(builder, 28, "col-md-2", "Kanal", "number",
                BindConverter.FormatValue(newLine.ChannelNumber, CultureInfo.InvariantCulture),
                EventCallback.Factory.CreateBinder(this, (int value) => newLine.ChannelNumber = value, newLine.ChannelNumber, CultureInfo.InvariantCulture),
                twoWay: true);
            RenderLineInput(builder, 29, "col-md-4", "Kullanici Adi", "text",
                BindConverter.FormatValue(newLine.Username),
                EventCallback.Factory.CreateBinder(this, (string? value) => newLine.Username = value!, newLine.Username),
                twoWay: true);
            RenderLineInput(builder, 30, "col-md-3", "Sifre", "password",
                BindConverter.FormatValue(newLine.Password),
                EventCallback.Factory.CreateBinder(this, (string? value) => newLine.Password = value!, newLine.Password),
                twoWay: true);
            RenderLineInput(builder, 31, "col-md-3", "Aciklama", "text",
                BindConverter.FormatValue(newLine.Description),
                EventCallback.Factory.CreateBinder(this, (string? value) => newLine.Description = value, newLine.Description),
                twoWay: true);
            builder.CloseElement();

            builder.OpenElement(32, "div");
            builder.AddAttribute(33, "class", "mt-2");
            builder.OpenElement(34, "button");
            builder.AddAttribute(35, "type", "button");
            builder.AddAttribute(36, "class", "btn btn-primary btn-sm");
            // A plain button, not a submit, so saving a line never triggers the gateway form's
            // OnValidSubmit.
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddLineToGatewayAsync));
            builder.AddAttribute(38, "disabled", isSavingLine);
            builder.AddMarkupContent(39, "<i class=\"bi bi-check-lg me-1\"></i>Kaydet");
            builder.CloseElement();
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "btn btn-secondary btn-sm ms-1");
            builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => showAddLineForm = false));
            builder.AddContent(44, "Vazgec");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(45, "button");
        builder.AddAttribute(46, "type", "button");
        builder.AddAttribute(47, "class", "btn btn-outline-primary btn-sm mt-1");
        // Opening the panel again discards any unsaved values, because ShowAddLineForm replaces
        // newLine.
        builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowAddLineForm));
        builder.AddMarkupContent(49, "<i class=\"bi bi-plus-lg me-1\"></i>Hat Ekle");
        builder.CloseElement();
    }

    /// <summary>
    /// Writes a divider and a small heading as one static markup block; the icon is a Bootstrap
    /// Icons class name.
    /// </summary>
    private static void RenderSectionTitle(RenderTreeBuilder builder, int sequence, string icon, string title)
    {
        builder.AddMarkupContent(sequence,
            $"<hr class=\"my-3\"><h6 class=\"small text-muted mb-3\"><i class=\"bi {icon} me-1\"></i>{title}</h6>");
    }

    /// <summary>
    /// Renders a labelled InputText bound through setter and expression; InputText requires
    /// ValueExpression to identify the field. Type and placeholder attributes are added only when
    /// given, and the validation message uses the same expression.
    /// </summary>
    private void RenderTextField(RenderTreeBuilder builder, int sequence, string columnClass, string label,
        string? value, Action<string?> setter, Expression<Func<string?>> expression,
        string? placeholder = null, string? inputType = null, string? hint = null, bool withValidation = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, $"<label class=\"form-label small\">{label}</label>");
        builder.OpenComponent<InputText>(3);
        if (inputType != null) builder.AddComponentParameter(4, "type", inputType);
        builder.AddComponentParameter(5, "class", "form-control form-control-sm");
        if (placeholder != null) builder.AddComponentParameter(6, "placeholder", placeholder);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create(this, setter));
        builder.AddComponentParameter(9, "ValueExpression", expression);
        builder.CloseComponent();
        if (withValidation)
        {
            builder.OpenComponent<ValidationMessage<string>>(10);
            builder.AddComponentParameter(11, "For", expression);
            builder.CloseComponent();
        }
        if (hint != null)
        {
            builder.AddMarkupContent(12, $"<div class=\"form-text small\">{hint}</div>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Same layout as RenderTextField for an InputNumber&lt;int&gt;; text that cannot be parsed as
    /// an int is reported by the input through the EditContext instead of reaching the setter.
    /// </summary>
    private void RenderNumberField(RenderTreeBuilder builder, int sequence, string columnClass, string label,
        int value, Action<int> setter, Expression<Func<int>> expression, string? hint = null)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, $"<label class=\"form-label small\">{label}</label>");
        builder.OpenComponent<InputNumber<int>>(3);
        builder.AddComponentParameter(4, "class", "form-control form-control-sm");
        builder.AddComponentParameter(5, "Value", value);
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create(this, setter));
        builder.AddComponentParameter(7, "ValueExpression", expression);
        builder.CloseComponent();
        if (hint != null)
        {
            builder.AddMarkupContent(8, $"<div class=\"form-text small\">{hint}</div>");
        }
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each checkbox takes a fixed third of the row, so the three security flags fit on one line;
    /// the id links the label to the input.
    /// </summary>
    private void RenderCheckboxField(RenderTreeBuilder builder, int sequence, string id, string label,
        bool value, Action<bool> setter, Expression<Func<bool>> expression)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-md-4");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "form-check");
        builder.OpenComponent<InputCheckbox>(4);
        builder.AddComponentParameter(5, "class", "form-check-input");
        builder.AddComponentParameter(6, "id", id);
        builder.AddComponentParameter(7, "Value", value);
        builder.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create(this, setter));
        builder.AddComponentParameter(9, "ValueExpression", expression);
        builder.CloseComponent();
        builder.AddMarkupContent(10, $"<label class=\"form-check-label small\" for=\"{id}\">{label}</label>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// A raw checkbox instead of InputCheckbox, because the state lives in selectedCodecs rather
    /// than in a model property; checked is recomputed from that list on every render.
    /// </summary>
    private void RenderCodecCheckbox(RenderTreeBuilder builder, int sequence, string id, string label,
        string codec, Action<ChangeEventArgs> onChange)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "form-check");
        builder.OpenElement(2, "input");
        builder.AddAttribute(3, "type", "checkbox");
        builder.AddAttribute(4, "class", "form-check-input");
        builder.AddAttribute(5, "id", id);
        builder.AddAttribute(6, "checked", IsCodecSelected(codec));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.Create(this, onChange));
        builder.CloseElement();
        builder.AddMarkupContent(8, $"<label class=\"form-check-label small\" for=\"{id}\">{label}</label>");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Static helper for line inputs that writes value and onchange directly on an input element;
    /// create-mode rows pass raw values, while the add-line panel passes formatted values with
    /// binders.
    /// </summary>
    private static void RenderLineInput(RenderTreeBuilder builder, int sequence, string columnClass, string label,
        string inputType, object? value, EventCallback<ChangeEventArgs> onChange, bool twoWay = false)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", columnClass);
        builder.AddMarkupContent(2, $"<label class=\"form-label small\">{label}</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", inputType);
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "value", value);
        builder.AddAttribute(7, "onchange", onChange);
        if (twoWay)
        {
            // Tells the renderer that the browser changes this attribute itself, so the rendered
            // value is compared with what the user typed and the input stays in sync when the
            // component re-renders.
            builder.SetUpdatesAttributeName("value");
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    #endregion
}
