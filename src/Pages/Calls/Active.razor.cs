/*
 * Backs a page that lists active and queued calls and offers controls for them. On init it sends
 * non-admin operators away, subscribes to hub events and loads both lists over HTTP. Hub events
 * then add, update or remove entries in activeCalls, and Dispose unsubscribes. Call buttons act
 * through the SIP service first, then change the local list, then notify the hub. Transfer state
 * lives in two fields that are set when the dialog opens and cleared when it closes or reports a
 * result.
 */
using System.Net.Http;
using System.Net.Http.Json;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace CallCenter.Windows.Pages.Calls;

[Authorize]
public partial class Active : ComponentBase, IDisposable
{
    [Inject] private HttpClient Http { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private WindowsPermissionService PermService { get; set; } = default!;
    [Inject] private ISipService SipService { get; set; } = default!;
    [Inject] private WindowsHubService HubService { get; set; } = default!;

    /// <summary>
    /// Changed both by hub callbacks, through InvokeAsync, and by the button handlers.
    /// </summary>
    private List<CallNotification> activeCalls = new();
    private List<CallNotification> queuedCalls = new();
    private bool isLoading = true;

    // Transfer
    private int? transferCallId;
    private bool showTransferDialog;

    /// <summary>
    /// Keys are status names as strings, not numeric status ids.
    /// </summary>
    private static readonly Dictionary<string, string> StatusDisplayNames = new()
    {
        { "Ringing", "Caliyor" },
        { "InProgress", "Gorusmede" },
        { "OnHold", "Beklemede" },
        { "Transferred", "Transfer" },
        { "Queued", "Kuyrukta" }
    };

    protected override async Task OnInitializedAsync()
    {
        // Operators who are not admins are redirected. replace: true keeps this page
        // out of back-navigation.
        if (PermService.CustomerRoleId == CustomerRoles.Operator.Id && !PermService.IsAdmin)
        {
            NavigationManager.NavigateTo("/dashboard", forceLoad: false, replace: true);
            return;
        }

        // Dispose removes these handlers. When the redirect above returns early, Dispose still
        // runs its removals, and removing an unsubscribed handler has no effect.
        HubService.OnIncomingCall += HandleIncomingCall;
        HubService.OnCallEnded += HandleCallEnded;

        try
        {
            // The two requests run one after the other. If the first throws, the queued list is
            // never requested and stays empty. A null body keeps the existing empty list.
            var calls = await Http.GetFromJsonAsync<List<CallNotification>>("api/calls/active");
            if (calls != null)
                activeCalls = calls;

            var queued = await Http.GetFromJsonAsync<List<CallNotification>>("api/calls/queued");
            if (queued != null)
                queuedCalls = queued;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Aktif aramalar yuklenemedi: {ex.Message}");
        }
        finally
        {
            // Clears the loading flag whether the requests succeeded or failed.
            isLoading = false;
        }
    }

    private void HandleIncomingCall(CallNotification notification)
    {
        // Hub events may arrive off the renderer's thread, so the list change and the re-render
        // are marshalled through InvokeAsync, never running beside a render of the list.
        InvokeAsync(() =>
        {
            // Matches by CallId. For example, a second notification for call 42 changes only that
            // entry's StatusId and adds no duplicate row.
            var existing = activeCalls.FirstOrDefault(c => c.CallId == notification.CallId);
            if (existing != null)
            {
                existing.StatusId = notification.StatusId;
            }
            else
            {
                activeCalls.Add(notification);
            }
            StateHasChanged();
        });
    }

    private void HandleCallEnded(int callId)
    {
        // An id that is not in the list removes nothing.
        InvokeAsync(() => { activeCalls.RemoveAll(c => c.CallId == callId); StateHasChanged(); });
    }

    private async Task AnswerCall(int callId)
    {
        var call = activeCalls.FirstOrDefault(c => c.CallId == callId);
        if (call != null)
        {
            // AnswerCallAsync takes no call id; the id only selects which list entry is marked as
            // in progress.
            await SipService.AnswerCallAsync();
            call.StatusId = CallStatuses.InProgress.Id; // Gorusmede
            await HubService.UpdateStatusAsync(AgentStatuses.Busy.Id);
        }
    }

    private async Task RejectCall(int callId)
    {
        // Unlike answering, this hangs up and notifies the hub even when the id is not in the
        // list.
        await SipService.HangupAsync();
        activeCalls.RemoveAll(c => c.CallId == callId);
        await HubService.NotifyCallEndedAsync(callId);
    }

    private async Task HoldCall(int callId)
    {
        var call = activeCalls.FirstOrDefault(c => c.CallId == callId);
        if (call != null)
        {
            // The status changes only when the SIP service reports success, so a failed hold
            // leaves the row as it was.
            var success = await SipService.HoldAsync();
            if (success)
                call.StatusId = CallStatuses.OnHold.Id; // Beklemede
        }
    }

    private async Task ResumeCall(int callId)
    {
        var call = activeCalls.FirstOrDefault(c => c.CallId == callId);
        if (call != null)
        {
            var success = await SipService.UnholdAsync();
            if (success)
                call.StatusId = CallStatuses.InProgress.Id; // Gorusmede
        }
    }

    private void TransferCall(int callId)
    {
        transferCallId = callId;
        showTransferDialog = true;
    }

    private void CloseTransferDialog()
    {
        showTransferDialog = false;
        transferCallId = null;
    }

    /// <summary>
    /// A successful transfer removes the call. The dialog state is cleared on both success and
    /// failure.
    /// </summary>
    private void HandleTransferred(bool success)
    {
        if (success && transferCallId.HasValue)
        {
            activeCalls.RemoveAll(c => c.CallId == transferCallId.Value);
        }
        showTransferDialog = false;
        transferCallId = null;
    }

    private async Task EndCall(int callId)
    {
        await SipService.HangupAsync();
        activeCalls.RemoveAll(c => c.CallId == callId);
        await HubService.NotifyCallEndedAsync(callId);
        // After ending a call, the agent moves to after-call work rather than back to available.
        await HubService.UpdateStatusAsync(AgentStatuses.AfterCallWork.Id);
    }

    public void Dispose()
    {
        // Detaches from the hub service so it stops calling into this component once the component
        // is disposed.
        HubService.OnIncomingCall -= HandleIncomingCall;
        HubService.OnCallEnded -= HandleCallEnded;
    }
}
