/*
 * Builds the signed-in shell: a top bar with the agent's name, role and status selector, an
 * optional update banner, the routed page, and the incoming-call and toast components. On first
 * render it loads identity and permissions, subscribes to hub, session and update events, connects
 * to the hub and starts an update check, unless a password change is required first. The event
 * handlers change private fields and re-render through InvokeAsync, and DisposeAsync removes every
 * subscription. Manual logout, forced logout and session invalidation all go through
 * EndAuthenticatedSessionAsync. That method, and the installer launch, refuse to continue while a
 * call, a recording or a required recording upload is still pending.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR.Client;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Windows.Components;
using CallCenter.Windows.Services;
namespace CallCenter.Windows.Layout
{
    public class MainLayout : LayoutComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// The markup is rebuilt from the fields below on every render. Each sequence number is a
        /// fixed literal that lets the diff match frames between renders, so new markup must get
        /// new constant numbers rather than computed ones.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "app-layout no-sidebar");
            builder.AddAttribute(2, "b-8hn4bji4t0");
            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "main-wrapper");
            builder.AddAttribute(5, "b-8hn4bji4t0");
            builder.OpenElement(6, "header");
            builder.AddAttribute(7, "class", "top-bar");
            builder.AddAttribute(8, "b-8hn4bji4t0");
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "top-bar-content");
            builder.AddAttribute(11, "b-8hn4bji4t0");
            builder.OpenElement(12, "div");
            builder.AddAttribute(13, "class", "d-flex align-items-center gap-2");
            builder.AddAttribute(14, "b-8hn4bji4t0");
            builder.AddMarkupContent(15, "<span class=\"brand-mini\" b-8hn4bji4t0><i class=\"bi bi-headset text-primary me-1\" b-8hn4bji4t0></i>\n                        <strong b-8hn4bji4t0>CybeNor</strong></span>\n                    ");
            builder.OpenElement(16, "span");
            builder.AddAttribute(17, "class", "agent-info-bar text-muted small");
            builder.AddAttribute(18, "b-8hn4bji4t0");
            builder.AddMarkupContent(19, "<i class=\"bi bi-person-circle me-1\" b-8hn4bji4t0></i>");
            // Shows the "..." placeholder until OnAfterRenderAsync fills in the real name.
            builder.AddContent(20, agentName);
            builder.AddMarkupContent(21, "\n                        ");
            builder.OpenElement(22, "span");
            builder.AddAttribute(23, "class", "badge bg-light text-dark ms-1");
            builder.AddAttribute(24, "style", "font-size:0.65rem;");
            builder.AddAttribute(25, "b-8hn4bji4t0");
            builder.AddContent(26, agentRole);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, "\n                ");
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "d-flex align-items-center gap-2 ms-auto");
            builder.AddAttribute(30, "b-8hn4bji4t0");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "status-dropdown-wrapper");
            builder.AddAttribute(33, "b-8hn4bji4t0");
            builder.OpenElement(34, "button");
            // The class, icon and text of the badge all come from currentStatusId through the
            // computed properties below.
            builder.AddAttribute(35, "class", "status-badge " + currentStatusCss);
            builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleStatusDropdown));
            builder.AddAttribute(37, "b-8hn4bji4t0");
            builder.OpenElement(38, "i");
            builder.AddAttribute(39, "class", "bi " + currentStatusIcon);
            builder.AddAttribute(40, "b-8hn4bji4t0");
            builder.CloseElement();
            builder.AddMarkupContent(41, "\n                            ");
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "b-8hn4bji4t0");
            builder.AddContent(44, currentStatusText);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\n                            <i class=\"bi bi-chevron-down status-chevron\" b-8hn4bji4t0></i>");
            builder.CloseElement();
            // The backdrop sits behind the menu, so a click anywhere outside the menu closes it
            // through CloseStatusDropdown.
            if (statusDropdownOpen)
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "status-dropdown-backdrop");
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseStatusDropdown));
                builder.AddAttribute(49, "b-8hn4bji4t0");
                builder.CloseElement();
                builder.AddMarkupContent(50, "\n                            ");
                builder.OpenElement(51, "div");
                builder.AddAttribute(52, "class", "status-dropdown");
                builder.AddAttribute(53, "b-8hn4bji4t0");
                // Only the Selectable statuses are offered. If currentStatusId is not one of them,
                // for example while Offline is not selectable, no option gets the active class.
                foreach (var status in AgentStatuses.Selectable)
                {
                    builder.OpenElement(54, "button");
                    builder.AddAttribute(55, "class", "status-option " + (status.Id == currentStatusId ? "active" : ""));
                    // Each option's lambda captures the status of its own foreach iteration, so
                    // every button sends its own Id.
                    builder.AddAttribute(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeStatus(status.Id)));
                    builder.AddAttribute(57, "b-8hn4bji4t0");
                    builder.OpenElement(58, "i");
                    builder.AddAttribute(59, "class", "bi " + status.Icon + " status-dot " + status.CssClass);
                    builder.AddAttribute(60, "b-8hn4bji4t0");
                    builder.CloseElement();
                    builder.AddMarkupContent(61, "\n                                        ");
                    builder.OpenElement(62, "span");
                    builder.AddAttribute(63, "b-8hn4bji4t0");
                    // A SystemName with no entry in StatusDisplayNames is shown as is.
                    builder.AddContent(64, StatusDisplayNames.TryGetValue(status.SystemName, out var displayName) ? displayName : status.SystemName);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            // Evaluated on every render; HandleConnectionStateChanged triggers a re-render on each
            // state change, so the icon appears and disappears with the connection.
            if (!HubService.IsConnected)
            {
                builder.AddMarkupContent(65, "<span class=\"connection-indicator\" title=\"Sunucuya baglaniyor...\" b-8hn4bji4t0><i class=\"bi bi-wifi-off text-warning\" b-8hn4bji4t0></i></span>");
            }
            builder.OpenComponent<AudioSettings>(66);
            builder.CloseComponent();
            builder.AddMarkupContent(67, "\n\n                    ");
            builder.OpenElement(68, "button");
            builder.AddAttribute(69, "class", "btn btn-link text-muted btn-logout");
            builder.AddAttribute(70, "title", "Cikis Yap");
            builder.AddAttribute(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            // Disabled while EndAuthenticatedSessionAsync runs, so a second click cannot start
            // another session end.
            builder.AddAttribute(72, "disabled", isEndingSession);
            builder.AddAttribute(73, "b-8hn4bji4t0");
            builder.AddMarkupContent(74, "<i class=\"bi bi-box-arrow-right\" b-8hn4bji4t0></i>");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            // The banner appears once UpdateAvailable has fired, and stays until DismissUpdate
            // clears updateInfo.
            if (updateInfo is not null)
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "update-banner alert alert-info alert-dismissible mb-0 rounded-0 py-2 px-3 d-flex align-items-center");
                builder.AddAttribute(77, "b-8hn4bji4t0");
                builder.AddMarkupContent(78, "<i class=\"bi bi-arrow-repeat me-2\" b-8hn4bji4t0></i>\n                ");
                builder.OpenElement(79, "span");
                builder.AddAttribute(80, "class", "flex-grow-1");
                builder.AddAttribute(81, "b-8hn4bji4t0");
                builder.AddMarkupContent(82, "\n                    Yeni versiyon mevcut: ");
                builder.OpenElement(83, "strong");
                builder.AddAttribute(84, "b-8hn4bji4t0");
                builder.AddContent(85, "v");
                builder.AddContent(86, updateInfo.LatestVersion);
                builder.CloseElement();
                if (!string.IsNullOrEmpty(updateInfo.ReleaseNotes))
                {
                    builder.OpenElement(87, "small");
                    builder.AddAttribute(88, "class", "text-muted ms-2");
                    builder.AddAttribute(89, "b-8hn4bji4t0");
                    builder.AddMarkupContent(90, "— ");
                    builder.AddContent(91, updateInfo.ReleaseNotes);
                    builder.CloseElement();
                }
                builder.CloseElement();
                // The three branches are: progress while downloading, an install button once a
                // path is known, and otherwise a download button. isDownloading is cleared only by
                // the DownloadCompleted event, so a null path after completion brings the download
                // button back.
                if (isDownloading)
                {
                    builder.OpenElement(92, "div");
                    builder.AddAttribute(93, "class", "d-flex align-items-center gap-2 me-2");
                    builder.AddAttribute(94, "b-8hn4bji4t0");
                    builder.OpenElement(95, "div");
                    builder.AddAttribute(96, "class", "progress");
                    builder.AddAttribute(97, "style", "width:120px;height:6px;");
                    builder.AddAttribute(98, "b-8hn4bji4t0");
                    builder.OpenElement(99, "div");
                    builder.AddAttribute(100, "class", "progress-bar progress-bar-striped progress-bar-animated");
                    // The value is used directly as a percentage width, for example 42 gives
                    // "width:42%".
                    builder.AddAttribute(101, "style", "width:" + downloadProgress + "%");
                    builder.AddAttribute(102, "b-8hn4bji4t0");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(103, "\n                        ");
                    builder.OpenElement(104, "small");
                    builder.AddAttribute(105, "b-8hn4bji4t0");
                    builder.AddContent(106, downloadProgress);
                    builder.AddContent(107, "%");
                    builder.CloseElement();
                    builder.CloseElement();
                }
                else if (downloadedPath is not null)
                {
                    builder.OpenElement(108, "button");
                    builder.AddAttribute(109, "class", "btn btn-success btn-sm me-2");
                    builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchUpdate));
                    builder.AddAttribute(111, "b-8hn4bji4t0");
                    builder.AddMarkupContent(112, "<i class=\"bi bi-play-fill me-1\" b-8hn4bji4t0></i>Kur\n                    ");
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(113, "button");
                    builder.AddAttribute(114, "class", "btn btn-primary btn-sm me-2");
                    builder.AddAttribute(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartDownload));
                    builder.AddAttribute(116, "b-8hn4bji4t0");
                    builder.AddMarkupContent(117, "<i class=\"bi bi-download me-1\" b-8hn4bji4t0></i>Guncelle\n                    ");
                    builder.CloseElement();
                }
                // A mandatory update gets no close button, so that banner cannot be hidden.
                if (!updateInfo.IsMandatory)
                {
                    builder.OpenElement(118, "button");
                    builder.AddAttribute(119, "type", "button");
                    builder.AddAttribute(120, "class", "btn-close btn-close-sm");
                    builder.AddAttribute(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
                    builder.AddAttribute(122, "b-8hn4bji4t0");
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            // The page body follows the banner inside main-wrapper, while the call and toast
            // components are placed after it at the layout root.
            builder.OpenElement(123, "main");
            builder.AddAttribute(124, "class", "main-content");
            builder.AddAttribute(125, "b-8hn4bji4t0");
            builder.AddContent(126, Body);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(127, "\n\n    ");
            builder.OpenComponent<IncomingCallNotification>(128);
            builder.CloseComponent();
            builder.AddMarkupContent(129, "\n\n    ");
            builder.OpenComponent<ToastNotification>(130);
            builder.CloseComponent();
            builder.CloseElement();
        }

        /// <summary>
        /// Used only to ask whether required recording uploads are still pending before a session
        /// ends or an installer starts.
        /// </summary>
        [Inject] private RecordingUploadService RecordingUpload { get; set; } = default!;

    /// <summary>
    /// Start value before the hub connects; HandleConnectionStateChanged and OnAfterRenderAsync
    /// move it between Offline and Available.
    /// </summary>
    private int currentStatusId = AgentStatuses.Offline.Id;
    /// <summary>
    /// Placeholder shown until OnAfterRenderAsync reads the full name; it falls back to "Kullanici"
    /// when none is returned.
    /// </summary>
    private string agentName = "...";
    /// <summary>
    /// Empty until permissions load, then a role description, or "Operator" when the role id is
    /// unknown.
    /// </summary>
    private string agentRole = "";
    private bool statusDropdownOpen;
    /// <summary>
    /// A null value hides the update banner.
    /// </summary>
    private AppVersionInfoDto? updateInfo;
    private bool isDownloading;
    private int downloadProgress;
    /// <summary>
    /// Set from the result of DownloadUpdateAsync. A non-null value switches the banner to the
    /// install button and lets LaunchUpdate proceed.
    /// </summary>
    private string? downloadedPath;
    /// <summary>
    /// Guards EndAuthenticatedSessionAsync against re-entry and also disables the logout button
    /// while it is set.
    /// </summary>
    private bool isEndingSession;

    /// <summary>
    /// Maps a status SystemName to its Turkish label. Keys use the default string comparer, so a
    /// lookup must match the case exactly.
    /// </summary>
    private static readonly Dictionary<string, string> StatusDisplayNames = new()
    {
        ["Available"] = "Musait",
        ["Busy"] = "Mesgul",
        ["OnBreak"] = "Mola",
        ["Offline"] = "Cevrimdisi",
        ["InCall"] = "Aramada",
        ["AfterCallWork"] = "Arama Sonrasi",
    };

    /// <summary>
    /// When GetById finds no status for the id, the badge falls back to the "offline" class and a
    /// plain filled-circle icon.
    /// </summary>
    private string currentStatusCss => AgentStatuses.GetById(currentStatusId)?.CssClass ?? "offline";
    private string currentStatusIcon => AgentStatuses.GetById(currentStatusId)?.Icon ?? "bi-circle-fill";
    private string currentStatusText
    {
        get
        {
            var status = AgentStatuses.GetById(currentStatusId);
            // An unknown id reads as "Cevrimdisi", matching the offline fallbacks above.
            if (status is null) return "Cevrimdisi";
            return StatusDisplayNames.TryGetValue(status.SystemName, out var display) ? display : status.SystemName;
        }
    }

    /// <summary>
    /// All setup runs once, after the first render, and only on that render.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            // Only the exact string "true" redirects. Returning here skips every subscription and
            // the hub connection, so this layout stays inert until it is rendered again.
            var pwFlag = await Storage.GetAsync("must_change_pw");
            if (pwFlag == "true")
            {
                NavigationManager.NavigateTo("/change-password", false);
                return;
            }

            agentName = await AuthService.GetFullNameAsync() ?? "Kullanici";

            // Permissions must be loaded before the role lookup and before PermService.UserId is
            // compared in HandleAgentStatusChanged.
            await PermService.LoadAsync();
            agentRole = CustomerRoles.GetById(PermService.CustomerRoleId)?.Description ?? "Operator";

            // Handlers are attached before ConnectAsync, so connection-state changes raised during
            // the connect attempt already reach this component.
            HubService.OnAgentStatusChanged += HandleAgentStatusChanged;
            HubService.OnConnectionStateChanged += HandleConnectionStateChanged;
            HubService.OnConcurrentLoginBlocked += HandleConcurrentLoginBlocked;
            HubService.OnForceLogout += HandleForceLogout;
            SessionEvents.SessionInvalidated += HandleSessionInvalidated;
            UpdateSvc.UpdateAvailable += OnUpdateAvailable;
            UpdateSvc.DownloadProgressChanged += OnDownloadProgress;
            UpdateSvc.DownloadCompleted += OnDownloadCompleted;

            // When the hub is still disconnected here, the status stays Offline until a Connected event
            // arrives.
            await HubService.ConnectAsync();

            // Available is set only locally here; no UpdateStatusAsync call is sent to the hub.
            if (HubService.IsConnected)
                currentStatusId = AgentStatuses.Available.Id;

            // The task is discarded, so setup does not wait for the check. A result arrives
            // through UpdateAvailable, and exceptions from the check are not observed here.
            _ = UpdateSvc.CheckForUpdateAsync();

            // OnAfterRenderAsync does not trigger a render by itself, so this call is what shows
            // the loaded name, role and status.
            StateHasChanged();
        }
    }

    private void HandleAgentStatusChanged(AgentStatusUpdate update)
    {
        // The hub sends every agent's change; only this agent's moves the badge.
        if (update.UserId == PermService.UserId)
            currentStatusId = update.StatusId;
        // InvokeAsync moves the render onto the renderer's context, since hub events can arrive on
        // other threads. It re-renders even when the update was for another agent.
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Any other state, such as reconnecting, leaves the status unchanged but still re-renders,
    /// which updates the connection indicator.
    /// </summary>
    private void HandleConnectionStateChanged(HubConnectionState state)
    {
        if (state == HubConnectionState.Connected)
            currentStatusId = AgentStatuses.Available.Id;
        else if (state == HubConnectionState.Disconnected)
            currentStatusId = AgentStatuses.Offline.Id;

        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Closes the menu and moves the badge before the hub call completes; nothing here checks
    /// whether the server accepted the change.
    /// </summary>
    private async Task ChangeStatus(int statusId)
    {
        statusDropdownOpen = false;
        currentStatusId = statusId;
        await HubService.UpdateStatusAsync(statusId);
    }

    private void ToggleStatusDropdown()
    {
        statusDropdownOpen = !statusDropdownOpen;
    }

    private void CloseStatusDropdown() => statusDropdownOpen = false;

    /// <summary>
    /// A forced logout does not revoke the server token, and its reason text is shown as a warning
    /// toast.
    /// </summary>
    private async Task HandleForceLogout()
    {
        await EndAuthenticatedSessionAsync("Bu kullanici baska bir cihazda oturum acti.", revokeServerToken: false);
    }

    /// <summary>
    /// Only shows a toast and leaves the current session running; a blank server message is
    /// replaced by a default text.
    /// </summary>
    private void HandleConcurrentLoginBlocked(string message)
    {
        Toast.ShowWarning(string.IsNullOrWhiteSpace(message)
            ? "Aktif gorusme nedeniyle yeni giris reddedildi."
            : message);
    }

    /// <summary>
    /// A user logout revokes the server token. Its reason is never toasted, because the toast is
    /// shown only when revokeServerToken is false.
    /// </summary>
    private async Task HandleLogout()
    {
        await EndAuthenticatedSessionAsync("Cikis yapildi.", revokeServerToken: true);
    }

    /// <summary>
    /// Returns the task directly instead of awaiting it, so the event source receives the same
    /// task.
    /// </summary>
    private Task HandleSessionInvalidated(string reason)
    {
        return EndAuthenticatedSessionAsync(reason, revokeServerToken: false);
    }

    /// <summary>
    /// Shared end-of-session path. It first checks the recording and upload work, then releases the
    /// SIP account, disposes the SIP service, disconnects the hub, logs out, and finally reloads
    /// the app at the login page.
    /// </summary>
    private async Task EndAuthenticatedSessionAsync(string? reason, bool revokeServerToken)
    {
        // A call that arrives while another session end is running returns at once, which keeps
        // the release, dispose and logout steps from running twice.
        if (isEndingSession) return;

        isEndingSession = true;
        try
        {
            // When the work is not yet safe, the user stays signed in and the flag is cleared
            // right away so the logout button works again.
            if (!await EnsureRecordingWorkSafeBeforeSessionEndAsync(revokeServerToken))
            {
                isEndingSession = false;
                return;
            }

            // Each cleanup step swallows its own failure, so a failed release or disconnect never
            // prevents the logout that follows.
            try { await Http.PostAsync("api/sipaccounts/my/release", null); } catch { }
            try { await SipService.DisposeAsync(); } catch { }
            try { await HubService.DisconnectAsync(); } catch { }

            if (revokeServerToken)
                await AuthService.LogoutAsync();
            else
                await AuthService.ForceLogoutAsync();

            if (!revokeServerToken && !string.IsNullOrWhiteSpace(reason))
                Toast.ShowWarning(reason);

            // forceLoad reloads the whole app, dropping all component and service state.
            // InvokeAsync is needed because this can run from a hub or session event rather than a
            // UI event.
            await InvokeAsync(() =>
            {
                NavigationManager.NavigateTo("/login", forceLoad: true);
            });
        }
        finally
        {
            // Also runs when the logout call throws; the flag is cleared and the exception reaches
            // the caller.
            isEndingSession = false;
        }
    }

    /// <summary>
    /// Returns true only when there is no active call or recording and the pending-upload check
    /// finds nothing, either at once or after one flush. For example, if one upload is pending and
    /// the flush clears it within 60 seconds, the result is true; if the upload remains, or the
    /// flush times out, the result is false.
    /// </summary>
    private async Task<bool> EnsureRecordingWorkSafeBeforeSessionEndAsync(bool userRequestedLogout)
    {
        // An active call or recording blocks at once, without trying to flush any uploads.
        if (SipService.IsInCall || SipService.IsRecording)
        {
            Toast.ShowWarning("Aktif gorusme veya ses kaydi tamamlanmadan cikis yapilamaz.");
            return false;
        }

        try
        {
            if (!await RecordingUpload.HasAnyPendingRequiredUploadsAsync())
                return true;

            Toast.ShowInfo("Bekleyen ses kaydi uploadlari tamamlanmadan cikis yapilmayacak. Lutfen bekleyin.");

            // The token cancels the flush after 60 seconds, and the resulting
            // OperationCanceledException is handled by the first catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await BackgroundSync.FlushOnceAsync(cts.Token);

            if (!await RecordingUpload.HasAnyPendingRequiredUploadsAsync())
                return true;

            // The wording depends on the flag. LaunchUpdate also passes true, so a blocked
            // installer launch shows the logout wording.
            Toast.ShowWarning(userRequestedLogout
                ? "Bekleyen ses kaydi uploadlari var. Kayitlar kaybolmasin diye cikis yapilmadi."
                : "Baska oturum girisi geldi ancak bekleyen ses kaydi uploadlari var. Kayitlar tamamlanana kadar bu oturum kapatilmadi.");

            return false;
        }
        catch (OperationCanceledException)
        {
            Toast.ShowWarning("Ses kaydi upload kontrolu zaman asimina ugradi. Kayitlar kaybolmasin diye cikis yapilmadi.");
            return false;
        }
        catch
        {
            // Any other failure of the check also blocks the session end, so recordings are never
            // left behind on an unconfirmed check.
            Toast.ShowWarning("Ses kaydi upload kontrolu tamamlanamadi. Kayitlar kaybolmasin diye cikis yapilmadi.");
            return false;
        }
    }

    private void OnUpdateAvailable(AppVersionInfoDto info)
    {
        // Each handler below only stores its value and re-renders through InvokeAsync, because the
        // update service may raise events off the renderer's context.
        updateInfo = info;
        InvokeAsync(StateHasChanged);
    }

    private void OnDownloadProgress(int progress)
    {
        downloadProgress = progress;
        InvokeAsync(StateHasChanged);
    }

    private void OnDownloadCompleted()
    {
        // This event, not StartDownload, is what ends the progress display.
        isDownloading = false;
        InvokeAsync(StateHasChanged);
    }

    private async Task StartDownload()
    {
        // Resetting the progress to 0 keeps an earlier download's percentage from showing at the
        // start.
        isDownloading = true;
        downloadProgress = 0;
        // Leaves isDownloading set after it returns; the DownloadCompleted event clears it.
        downloadedPath = await UpdateSvc.DownloadUpdateAsync();
    }

    private async Task LaunchUpdate()
    {
        // Does nothing when no path has been stored; otherwise the installer starts only after the
        // same recording and upload check that logout uses.
        if (downloadedPath is not null)
        {
            if (!await EnsureRecordingWorkSafeBeforeSessionEndAsync(userRequestedLogout: true))
                return;

            UpdateSvc.LaunchInstaller(downloadedPath);
        }
    }

    private void DismissUpdate()
    {
        // The banner stays hidden until another UpdateAvailable event sets updateInfo again.
        updateInfo = null;
    }

    /// <summary>
    /// Removes all eight subscriptions, so the services no longer hold delegates to a disposed
    /// component. It also runs when setup returned early for a password change; removing a handler
    /// that was never added has no effect.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        HubService.OnAgentStatusChanged -= HandleAgentStatusChanged;
        HubService.OnConnectionStateChanged -= HandleConnectionStateChanged;
        HubService.OnConcurrentLoginBlocked -= HandleConcurrentLoginBlocked;
        HubService.OnForceLogout -= HandleForceLogout;
        SessionEvents.SessionInvalidated -= HandleSessionInvalidated;
        UpdateSvc.UpdateAvailable -= OnUpdateAvailable;
        UpdateSvc.DownloadProgressChanged -= OnDownloadProgress;
        UpdateSvc.DownloadCompleted -= OnDownloadCompleted;
    }

        /// <summary>
        /// Injected before the first render; the field initialisers only silence null warnings.
        /// </summary>
        [Inject] private ToastService Toast { get; set; } = default!;
        [Inject] private WindowsSessionEvents SessionEvents { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;
        [Inject] private UpdateService UpdateSvc { get; set; } = default!;
        [Inject] private SecureStorage Storage { get; set; } = default!;
        [Inject] private NavigationManager NavigationManager { get; set; } = default!;
        [Inject] private HttpClient Http { get; set; } = default!;
        [Inject] private ISipService SipService { get; set; } = default!;
        [Inject] private WindowsPermissionService PermService { get; set; } = default!;
        [Inject] private WindowsHubService HubService { get; set; } = default!;
        [Inject] private WindowsAuthService AuthService { get; set; } = default!;
        [Inject] private BackgroundSyncService BackgroundSync { get; set; } = default!;
    }
}
