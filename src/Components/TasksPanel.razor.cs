/*
 * Renders an agent's task side panel with two tabs, one listing campaign contacts from
 * api/campaigns/my-list and one listing pending callbacks from api/calls/pending-callbacks.
 * LoadList fetches only the list for the active tab. It runs on first initialisation, on a tab
 * switch, from the refresh button, after a status is saved, and whenever the hub service raises a
 * callback event. The component does not place calls itself: the number to dial goes up through
 * OnCallRequested, and the callback being worked is reported through OnActiveCallbackChanged.
 * Saving a campaign result takes two steps: MarkStatus stores the contact and status and opens a
 * note dialog, then ConfirmStatusUpdate sends them with the note.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;
using CallCenter.Shared.Enums;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.Services;

namespace CallCenter.Windows.Components;

/// <summary>
/// The component subscribes to four hub events on initialisation and detaches the same handler
/// instances in Dispose. The handlers must stay named methods so that the `-=` calls match the `+=`
/// calls.
/// </summary>
public class TasksPanel : ComponentBase, IDisposable
{
    [Inject] private WindowsHubService HubService { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;
    /// <summary>
    /// The parent receives the number to dial, which is either a campaign contact's PhoneNumber or
    /// a callback's CallerNumber.
    /// </summary>
    [Parameter] public EventCallback<string> OnCallRequested { get; set; }
    /// <summary>
    /// The parent receives the Id of the callback being started, then null again if the start
    /// request fails or throws.
    /// </summary>
    [Parameter] public EventCallback<int?> OnActiveCallbackChanged { get; set; }

    /// <summary>
    /// Only "campaign" and "callback" are ever set. LoadList and the list section of the render
    /// treat any value other than "campaign" as the callback tab.
    /// </summary>
    private string activeTab = "campaign";
    /// <summary>
    /// This is true while a fetch is in flight. It disables the refresh button and replaces the
    /// active list with a spinner.
    /// </summary>
    private bool isLoading;

    // Kampanya
    private List<MyCallListItemDto> items = new();

    // Geri arama
    private List<PendingCallbackDto> callbackItems = new();

    /// <summary>
    /// Subscribing before the first load means hub notifications that arrive during that fetch
    /// still trigger a reload.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        HubService.OnNewCallbackTask += HandleNewCallbackTask;
        HubService.OnCallbackTaskStarted += HandleCallbackUpdate;
        HubService.OnCallbackTaskCompleted += HandleCallbackUpdate;
        HubService.OnCallbackTaskReverted += HandleCallbackUpdate;
        await LoadList();
    }

    /// <summary>
    /// The payload is ignored and the list is refetched instead. The work goes through InvokeAsync
    /// because hub events are raised outside the component's render context. The toast appears only
    /// after the reload has finished.
    /// </summary>
    private void HandleNewCallbackTask(object data)
    {
        _ = InvokeAsync(async () =>
        {
            await LoadList();
            Toast.ShowInfo("Yeni bir geri arama gorevi atandi.");
        });
    }

    /// <summary>
    /// All three callback status events share this handler. Because LoadList refetches only the
    /// active tab, callbackItems and the tab badge change only while the callback tab is shown.
    /// </summary>
    private void HandleCallbackUpdate(object data) => _ = InvokeAsync(async () => await LoadList());

    public void Dispose()
    {
        HubService.OnNewCallbackTask -= HandleNewCallbackTask;
        HubService.OnCallbackTaskStarted -= HandleCallbackUpdate;
        HubService.OnCallbackTaskCompleted -= HandleCallbackUpdate;
        HubService.OnCallbackTaskReverted -= HandleCallbackUpdate;
    }

    /// <summary>
    /// The tab is switched first so that LoadList picks the endpoint for the new tab.
    /// </summary>
    private async Task SetTab(string tab)
    {
        activeTab = tab;
        await LoadList();
    }

    /// <summary>
    /// Calling StateHasChanged before the await shows the spinner at once. The finally block clears
    /// isLoading and re-renders whether the fetch succeeded or failed.
    /// </summary>
    private async Task LoadList()
    {
        isLoading = true;
        StateHasChanged();

        try
        {
            if (activeTab == "campaign")
            {
                var result = await Http.GetFromJsonAsync<List<MyCallListItemDto>>("api/campaigns/my-list");
                // A null deserialisation result, such as a JSON null body, becomes an empty list,
                // so the Count checks in the render never see null.
                items = result ?? new();
            }
            else
            {
                var result = await Http.GetFromJsonAsync<List<PendingCallbackDto>>("api/calls/pending-callbacks");
                callbackItems = result ?? new();
            }
        }
        catch (Exception ex)
        {
            // Any failure clears both lists and says so. The callback badge therefore also
            // disappears after a failed campaign load.
            items = new();
            callbackItems = new();
            Toast.ShowError($"Liste yuklenemedi: {ex.Message}");
        }
        finally
        {
            isLoading = false;
            StateHasChanged();
        }
    }

    private async Task CallItem(MyCallListItemDto item)
    {
        // The contact is marked as Calling before the call is requested. UpdateStatus catches
        // its own exceptions, so the call request still goes out if the update throws.
        await UpdateStatus(item.CampaignContactId, CampaignContactStatuses.Calling.Id, null);
        // When no parent handler is bound, nothing is dialled, but the Calling status has already
        // been sent by this point.
        if (OnCallRequested.HasDelegate)
            await OnCallRequested.InvokeAsync(item.PhoneNumber);
    }

    /// <summary>
    /// The parent is told which callback is active before the server is asked to start it. On a
    /// non-success status or an exception, that report is withdrawn with null, and only a
    /// successful start leads to the caller's number being requested.
    /// </summary>
    private async Task StartCallback(PendingCallbackDto item)
    {
        await OnActiveCallbackChanged.InvokeAsync(item.Id);

        // Durumu 'Calling' olarak guncellemek icin direkt API cagrisi
        try
        {
            // Null content sends a POST with no body, and the callback Id in the path identifies
            // the task.
            var response = await Http.PostAsync($"api/calls/{item.Id}/start-callback", null);

            if (!response.IsSuccessStatusCode)
            {
                // The raw response body is shown to the user as the error text.
                var error = await response.Content.ReadAsStringAsync();
                Toast.ShowError($"Gorev alinamadi: {error}");
                await OnActiveCallbackChanged.InvokeAsync(null);
                return;
            }
        }
        catch (Exception)
        {
            // An exception clears the active callback and returns without a toast and without
            // requesting a call.
            await OnActiveCallbackChanged.InvokeAsync(null);
            return;
        }

        // Unlike CallItem, there is no HasDelegate check here; invoking an unbound EventCallback
        // completes without doing anything.
        await OnCallRequested.InvokeAsync(item.CallerNumber);
    }

    /// <summary>
    /// This dialog state is shared by MarkStatus, ConfirmStatusUpdate and CloseNoteDialog.
    /// pendingItemId and pendingStatusId hold the contact and the chosen result until the user
    /// saves or cancels.
    /// </summary>
    private bool showNoteDialog;
    private int pendingItemId;
    private int pendingStatusId;
    private string noteText = "";

    /// <summary>
    /// This only records the choice and opens the dialog; nothing is sent until ConfirmStatusUpdate
    /// runs. The note is reset so that text from an earlier dialog is not carried over.
    /// </summary>
    private void MarkStatus(MyCallListItemDto item, int statusId)
    {
        pendingItemId = item.CampaignContactId;
        pendingStatusId = statusId;
        noteText = "";
        showNoteDialog = true;
    }

    /// <summary>
    /// The dialog closes before the request, and blank or whitespace-only notes are sent as null.
    /// The list is reloaded even when the update fails, because UpdateStatus reports failures with
    /// a toast and does not throw.
    /// </summary>
    private async Task ConfirmStatusUpdate()
    {
        showNoteDialog = false;
        await UpdateStatus(pendingItemId, pendingStatusId, string.IsNullOrWhiteSpace(noteText) ? null : noteText);
        await LoadList();
    }

    /// <summary>
    /// Cancelling leaves pendingItemId and pendingStatusId set; MarkStatus overwrites them the next
    /// time the dialog opens.
    /// </summary>
    private void CloseNoteDialog()
    {
        showNoteDialog = false;
    }

    /// <summary>
    /// Sends a PUT with the new status and optional notes for one contact. A non-success status or
    /// an exception ends in an error toast, so callers can always continue with their next step.
    /// </summary>
    private async Task UpdateStatus(int campaignContactId, int statusId, string? notes)
    {
        try
        {
            var request = new UpdateCampaignContactStatusRequest { StatusId = statusId, ResultNotes = notes };
            var response = await Http.PutAsJsonAsync($"api/campaigns/my-list/{campaignContactId}", request);
            if (!response.IsSuccessStatusCode)
                Toast.ShowError("Durum guncellenemedi.");
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Durum guncellenemedi: {ex.Message}");
        }
    }

    /// <summary>
    /// The markup is built by hand with fixed sequence numbers, which the renderer uses to diff
    /// frames. A given element must keep the same number across renders, and elements emitted
    /// inside a loop reuse the same numbers on each pass.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "tasks-panel-inner");

        // Sekmeler
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "nav-tabs-wrapper mb-2");
        builder.OpenElement(4, "ul");
        builder.AddAttribute(5, "class", "nav nav-pills nav-justified");
        builder.AddAttribute(6, "style", "font-size: 0.75rem;");

        builder.OpenElement(7, "li");
        builder.AddAttribute(8, "class", "nav-item");
        builder.OpenElement(9, "button");
        builder.AddAttribute(10, "class", "nav-link " + (activeTab == "campaign" ? "active" : ""));
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("campaign")));
        builder.AddContent(12, "Kampanya");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\n            ");

        builder.OpenElement(14, "li");
        builder.AddAttribute(15, "class", "nav-item");
        builder.OpenElement(16, "button");
        builder.AddAttribute(17, "class", "nav-link " + (activeTab == "callback" ? "active" : ""));
        builder.AddAttribute(18, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab("callback")));
        builder.AddMarkupContent(19, "\n                    Geri Aramalar\n");
        // The badge shows the last loaded callback count and is left out when that count is zero.
        if (callbackItems.Count > 0)
        {
            builder.OpenElement(20, "span");
            builder.AddAttribute(21, "class", "badge bg-danger ms-1");
            builder.AddContent(22, callbackItems.Count);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(23, "\n\n    ");

        // Ozet ve yenile
        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "d-flex justify-content-between align-items-center mb-2");
        builder.OpenElement(26, "span");
        builder.AddAttribute(27, "class", "text-muted small");
        // The summary text appears only when the active tab's list has items; otherwise the span
        // is rendered empty.
        if (activeTab == "campaign" && items.Count > 0)
        {
            // Waiting contacts are counted. For example, 3 waiting contacts out of 10 renders
            // "3 bekliyor / 10 toplam".
            var waitingCount = items.Count(i => i.StatusId == CampaignContactStatuses.Waiting.Id);
            builder.AddContent(28, $"{waitingCount} bekliyor / {items.Count} toplam");
        }
        else if (activeTab == "callback" && callbackItems.Count > 0)
        {
            builder.AddContent(29, $"{callbackItems.Count} bekleyen arama");
        }
        builder.CloseElement();
        builder.AddMarkupContent(30, "\n        ");
        builder.OpenElement(31, "button");
        builder.AddAttribute(32, "class", "btn btn-sm btn-outline-secondary border-0");
        // The refresh button calls LoadList directly, so it reloads only the active tab.
        builder.AddAttribute(33, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadList));
        builder.AddAttribute(34, "title", "Yenile");
        // A false value makes Blazor omit the disabled attribute entirely rather than render
        // disabled="false".
        builder.AddAttribute(35, "disabled", isLoading);
        builder.AddMarkupContent(36, "<i class=\"bi bi-arrow-clockwise\"></i>");
        builder.CloseElement();
        builder.CloseElement();

        // The spinner takes priority over both lists, so the previous items are hidden during a
        // reload.
        if (isLoading)
        {
            builder.AddMarkupContent(37, "<div class=\"text-center py-4\"><div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div></div>");
        }
        else if (activeTab == "campaign")
        {
            if (items.Count == 0)
            {
                builder.AddMarkupContent(38, "<div class=\"text-center py-4 text-muted small\"><i class=\"bi bi-clipboard-check d-block mb-1\" style=\"font-size: 2rem;\"></i>\n                    Atanmis kampanya yok\n                </div>");
            }
            else
            {
                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "side-panel-list");
                foreach (var item in items)
                {
                    // GetById may return null for an unknown status id, in which case the badge
                    // falls back to bg-secondary with empty text.
                    var status = CampaignContactStatuses.GetById(item.StatusId);
                    // Contacts in a finished status are drawn greyed out and get no call or result
                    // buttons.
                    var isFinished = CampaignContactStatuses.FinishedIds.Contains(item.StatusId);

                    builder.OpenElement(41, "div");
                    builder.AddAttribute(42, "class", "task-item " + (isFinished ? "task-done" : "") + " mb-1");
                    builder.OpenElement(43, "div");
                    builder.AddAttribute(44, "class", "d-flex align-items-start gap-2 p-2 rounded border " + (isFinished ? "bg-light" : "bg-white") + " shadow-sm");

                    builder.OpenElement(45, "div");
                    builder.AddAttribute(46, "class", "flex-grow-1 min-w-0");
                    builder.OpenElement(47, "div");
                    builder.AddAttribute(48, "class", "d-flex align-items-center gap-1 mb-1");
                    builder.OpenElement(49, "span");
                    builder.AddAttribute(50, "class", "badge " + (status?.CssClass ?? "bg-secondary"));
                    builder.AddAttribute(51, "style", "font-size:0.6rem;");
                    builder.AddContent(52, status?.Description ?? "");
                    builder.CloseElement();
                    builder.AddMarkupContent(53, "\n                                        ");
                    builder.OpenElement(54, "span");
                    builder.AddAttribute(55, "class", "text-muted");
                    builder.AddAttribute(56, "style", "font-size:0.6rem;");
                    builder.AddContent(57, item.CampaignName);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(58, "\n                                    ");
                    builder.OpenElement(59, "div");
                    builder.AddAttribute(60, "class", "fw-bold small text-truncate");
                    builder.AddContent(61, item.CrmContactName);
                    builder.CloseElement();
                    builder.AddMarkupContent(62, "\n                                    ");
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "class", "text-muted");
                    builder.AddAttribute(65, "style", "font-size:0.75rem;");
                    builder.AddMarkupContent(66, "<i class=\"bi bi-telephone me-1\"></i>");
                    builder.AddContent(67, item.PhoneNumber);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(68, "\n                                ");

                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "d-flex flex-column gap-1 flex-shrink-0");
                    if (!isFinished)
                    {
                        builder.OpenElement(71, "button");
                        builder.AddAttribute(72, "class", "btn btn-sm btn-success py-0 px-1");
                        builder.AddAttribute(73, "title", "Ara");
                        // The foreach variable is scoped per iteration in C#, so each button's
                        // lambda captures its own contact.
                        builder.AddAttribute(74, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CallItem(item)));
                        builder.AddMarkupContent(75, "<i class=\"bi bi-telephone-fill\"></i>");
                        builder.CloseElement();
                        // One result button per finished status; each opens the note dialog.
                        foreach (var finishedId in CampaignContactStatuses.FinishedIds)
                        {
                            builder.OpenElement(147, "button");
                            builder.AddAttribute(148, "class", "btn btn-sm btn-outline-secondary py-0 px-1");
                            builder.AddAttribute(149, "style", "font-size:0.6rem;");
                            // As with item, finishedId is captured per iteration, so each button
                            // passes its own status id to MarkStatus.
                            builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => MarkStatus(item, finishedId)));
                            builder.AddContent(151, CampaignContactStatuses.GetById(finishedId)?.Description);
                            builder.CloseElement();
                        }
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
        }
        else if (callbackItems.Count == 0)
        {
            builder.AddMarkupContent(76, "<div class=\"text-center py-4 text-muted small\"><i class=\"bi bi-check-circle d-block mb-1\" style=\"font-size: 2rem; color: #28a745;\"></i>\n                    Bekleyen geri arama yok\n                </div>");
        }
        else
        {
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "side-panel-list");
            foreach (var item in callbackItems)
            {
                // A CallbackStatusId of 2 is rendered as in progress. Such a row gets a primary
                // border, a different badge, and a spinner in place of the call-back button, so it
                // cannot be started again from this panel.
                var isCalling = item.CallbackStatusId == 2;

                builder.OpenElement(79, "div");
                builder.AddAttribute(80, "class", "task-item mb-1");
                builder.OpenElement(81, "div");
                builder.AddAttribute(82, "class", "d-flex align-items-start gap-2 p-2 rounded border bg-white shadow-sm border-start border-4 " + (isCalling ? "border-primary" : "border-danger"));

                builder.OpenElement(83, "div");
                builder.AddAttribute(84, "class", "flex-grow-1 min-w-0");
                builder.OpenElement(85, "div");
                builder.AddAttribute(86, "class", "d-flex align-items-center gap-1 mb-1");
                if (isCalling)
                    builder.AddMarkupContent(87, "<span class=\"badge bg-primary\" style=\"font-size:0.6rem;\">ARANIYOR</span>");
                else
                    builder.AddMarkupContent(88, "<span class=\"badge bg-warning text-dark\" style=\"font-size:0.6rem;\">BEKLIYOR</span>");
                builder.OpenElement(89, "span");
                builder.AddAttribute(90, "class", "text-muted");
                builder.AddAttribute(91, "style", "font-size:0.6rem;");
                // StartedAt is converted to the machine's local time and shown as two-digit day
                // and month, then hour and minute.
                builder.AddContent(92, item.StartedAt.ToLocalTime().ToString("dd.MM HH:mm"));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(93, "\n                                    ");
                builder.OpenElement(94, "div");
                builder.AddAttribute(95, "class", "fw-bold small text-truncate");
                builder.AddContent(96, item.CallerNumber);
                builder.CloseElement();
                // The note row is rendered only when the callback has a non-empty note.
                if (!string.IsNullOrEmpty(item.CallbackNote))
                {
                    builder.OpenElement(97, "div");
                    builder.AddAttribute(98, "class", "text-muted fst-italic mt-1");
                    builder.AddAttribute(99, "style", "font-size:0.7rem; line-height: 1.1;");
                    builder.AddMarkupContent(100, "<i class=\"bi bi-info-circle me-1\"></i>");
                    builder.AddContent(101, item.CallbackNote);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.AddMarkupContent(102, "\n                                ");

                builder.OpenElement(103, "div");
                builder.AddAttribute(104, "class", "flex-shrink-0");
                if (!isCalling)
                {
                    builder.OpenElement(105, "button");
                    builder.AddAttribute(106, "class", "btn btn-sm btn-primary py-1 px-2");
                    builder.AddAttribute(107, "title", "Geri Ara");
                    builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartCallback(item)));
                    builder.AddMarkupContent(109, "<i class=\"bi bi-telephone-outbound-fill\"></i>");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(110, "<span class=\"spinner-border spinner-border-sm text-primary\" title=\"Arama devam ediyor\"></span>");
                }
                builder.CloseElement();

                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        // This closes the outer panel div, so the dialog below is rendered as a sibling that
        // follows it.
        builder.CloseElement();

        // Sonuc notu penceresi
        if (showNoteDialog)
        {
            // The backdrop and the modal are shown only through fixed Bootstrap classes with
            // d-block, without any script, and they disappear as soon as showNoteDialog is false.
            builder.AddMarkupContent(111, "<div class=\"modal-backdrop fade show\"></div>\n    ");
            builder.OpenElement(112, "div");
            builder.AddAttribute(113, "class", "modal fade show d-block");
            builder.AddAttribute(114, "tabindex", "-1");
            builder.OpenElement(115, "div");
            builder.AddAttribute(116, "class", "modal-dialog modal-sm modal-dialog-centered");
            builder.OpenElement(117, "div");
            builder.AddAttribute(118, "class", "modal-content");

            builder.OpenElement(119, "div");
            builder.AddAttribute(120, "class", "modal-header py-2");
            builder.AddMarkupContent(121, "<h6 class=\"modal-title small\">Sonuc Notu</h6>\n                    ");
            builder.OpenElement(122, "button");
            builder.AddAttribute(123, "type", "button");
            builder.AddAttribute(124, "class", "btn-close btn-close-sm");
            builder.AddAttribute(125, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseNoteDialog));
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(126, "\n                ");

            builder.OpenElement(127, "div");
            builder.AddAttribute(128, "class", "modal-body py-2");
            builder.OpenElement(129, "textarea");
            builder.AddAttribute(130, "class", "form-control form-control-sm");
            builder.AddAttribute(131, "rows", "3");
            builder.AddAttribute(132, "placeholder", "Not ekleyin (istege bagli)...");
            // These two attributes spell out two-way binding. The value comes from noteText, and
            // onchange writes it back, so noteText updates when the textarea fires change rather
            // than on each keystroke.
            builder.AddAttribute(133, "value", BindConverter.FormatValue(noteText));
            builder.AddAttribute(134, "onchange", EventCallback.Factory.CreateBinder(this, value => noteText = value, noteText));
            // This marks value as the attribute the browser changes through this event, so the
            // renderer keeps its copy in step with what the user typed.
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(135, "\n                ");

            builder.OpenElement(136, "div");
            builder.AddAttribute(137, "class", "modal-footer py-1");
            builder.OpenElement(138, "button");
            builder.AddAttribute(139, "class", "btn btn-sm btn-secondary");
            builder.AddAttribute(140, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseNoteDialog));
            builder.AddContent(141, "Iptal");
            builder.CloseElement();
            builder.AddMarkupContent(142, "\n                    ");
            builder.OpenElement(143, "button");
            builder.AddAttribute(144, "class", "btn btn-sm btn-primary");
            // Save runs ConfirmStatusUpdate, which closes the dialog, sends the pending status and
            // reloads the list.
            builder.AddAttribute(145, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmStatusUpdate));
            builder.AddContent(146, "Kaydet");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }
}
