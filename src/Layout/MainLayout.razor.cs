using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.JSInterop;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Windows;
using CallCenter.Windows.Components;
using CallCenter.Windows.Services;
using CallCenter.Windows.Layout;
namespace CallCenter.Windows.Layout
{
    /// <summary>
    /// Shell for signed-in pages. It owns the status selector, the update banner and the whole
    /// session-ending path, which refuses to end the session while a call, a recording or a
    /// required upload is still open.
    /// </summary>
    public class MainLayout : LayoutComponentBase, IAsyncDisposable
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "app-layout no-sidebar");
            __builder.AddAttribute(2, "b-8hn4bji4t0");
            __builder.OpenElement(3, "div");
            __builder.AddAttribute(4, "class", "main-wrapper");
            __builder.AddAttribute(5, "b-8hn4bji4t0");
            __builder.OpenElement(6, "header");
            __builder.AddAttribute(7, "class", "top-bar");
            __builder.AddAttribute(8, "b-8hn4bji4t0");
            __builder.OpenElement(9, "div");
            __builder.AddAttribute(10, "class", "top-bar-content");
            __builder.AddAttribute(11, "b-8hn4bji4t0");
            __builder.OpenElement(12, "div");
            __builder.AddAttribute(13, "class", "d-flex align-items-center gap-2");
            __builder.AddAttribute(14, "b-8hn4bji4t0");
            __builder.AddMarkupContent(15, "<span class=\"brand-mini\" b-8hn4bji4t0><i class=\"bi bi-headset text-primary me-1\" b-8hn4bji4t0></i>\n                        <strong b-8hn4bji4t0>CybeNor</strong></span>\n                    ");
            __builder.OpenElement(16, "span");
            __builder.AddAttribute(17, "class", "agent-info-bar text-muted small");
            __builder.AddAttribute(18, "b-8hn4bji4t0");
            __builder.AddMarkupContent(19, "<i class=\"bi bi-person-circle me-1\" b-8hn4bji4t0></i>");
            __builder.AddContent(20, agentName);
            __builder.AddMarkupContent(21, "\n                        ");
            __builder.OpenElement(22, "span");
            __builder.AddAttribute(23, "class", "badge bg-light text-dark ms-1");
            __builder.AddAttribute(24, "style", "font-size:0.65rem;");
            __builder.AddAttribute(25, "b-8hn4bji4t0");
            __builder.AddContent(26, agentRole);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(27, "\n                ");
            __builder.OpenElement(28, "div");
            __builder.AddAttribute(29, "class", "d-flex align-items-center gap-2 ms-auto");
            __builder.AddAttribute(30, "b-8hn4bji4t0");
            __builder.OpenElement(31, "div");
            __builder.AddAttribute(32, "class", "status-dropdown-wrapper");
            __builder.AddAttribute(33, "b-8hn4bji4t0");
            __builder.OpenElement(34, "button");
            __builder.AddAttribute(35, "class", "status-badge " + currentStatusCss);
            __builder.AddAttribute<MouseEventArgs>(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleStatusDropdown));
            __builder.AddAttribute(37, "b-8hn4bji4t0");
            __builder.OpenElement(38, "i");
            __builder.AddAttribute(39, "class", "bi " + currentStatusIcon);
            __builder.AddAttribute(40, "b-8hn4bji4t0");
            __builder.CloseElement();
            __builder.AddMarkupContent(41, "\n                            ");
            __builder.OpenElement(42, "span");
            __builder.AddAttribute(43, "b-8hn4bji4t0");
            __builder.AddContent(44, currentStatusText);
            __builder.CloseElement();
            __builder.AddMarkupContent(45, "\n                            <i class=\"bi bi-chevron-down status-chevron\" b-8hn4bji4t0></i>");
            __builder.CloseElement();
            // The full-screen backdrop catches clicks outside the menu and closes it.
            if (statusDropdownOpen)
            {
                __builder.OpenElement(46, "div");
                __builder.AddAttribute(47, "class", "status-dropdown-backdrop");
                __builder.AddAttribute<MouseEventArgs>(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseStatusDropdown));
                __builder.AddAttribute(49, "b-8hn4bji4t0");
                __builder.CloseElement();
                __builder.AddMarkupContent(50, "\n                            ");
                __builder.OpenElement(51, "div");
                __builder.AddAttribute(52, "class", "status-dropdown");
                __builder.AddAttribute(53, "b-8hn4bji4t0");
                foreach (var status in AgentStatuses.Selectable)
                {
                    __builder.OpenElement(54, "button");
                    __builder.AddAttribute(55, "class", "status-option " + (status.Id == currentStatusId ? "active" : ""));
                    // Each loop iteration gets its own status variable, so every button sends its
                    // own id rather than the last one.
                    __builder.AddAttribute<MouseEventArgs>(56, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ChangeStatus(status.Id)));
                    __builder.AddAttribute(57, "b-8hn4bji4t0");
                    __builder.OpenElement(58, "i");
                    __builder.AddAttribute(59, "class", "bi " + status.Icon + " status-dot " + status.CssClass);
                    __builder.AddAttribute(60, "b-8hn4bji4t0");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(61, "\n                                        ");
                    __builder.OpenElement(62, "span");
                    __builder.AddAttribute(63, "b-8hn4bji4t0");
                    // Statuses without a display name show their SystemName as is.
                    __builder.AddContent(64, StatusDisplayNames.TryGetValue(status.SystemName, out var displayName) ? displayName : status.SystemName);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            // Read on every render; HandleConnectionStateChanged triggers the re-render that adds
            // or removes the indicator.
            if (!HubService.IsConnected)
            {
                __builder.AddMarkupContent(65, "<span class=\"connection-indicator\" title=\"Sunucuya baglaniyor...\" b-8hn4bji4t0><i class=\"bi bi-wifi-off text-warning\" b-8hn4bji4t0></i></span>");
            }
            __builder.OpenComponent<AudioSettings>(66);
            __builder.CloseComponent();
            __builder.AddMarkupContent(67, "\n\n                    ");
            __builder.OpenElement(68, "button");
            __builder.AddAttribute(69, "class", "btn btn-link text-muted btn-logout");
            __builder.AddAttribute(70, "title", "Cikis Yap");
            __builder.AddAttribute<MouseEventArgs>(71, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, HandleLogout));
            // Blocks a second logout click while EndAuthenticatedSessionAsync runs; the flag also
            // guards the method itself.
            __builder.AddAttribute(72, "disabled", isEndingSession);
            __builder.AddAttribute(73, "b-8hn4bji4t0");
            __builder.AddMarkupContent(74, "<i class=\"bi bi-box-arrow-right\" b-8hn4bji4t0></i>");
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
            if (updateInfo is not null)
            {
                __builder.OpenElement(75, "div");
                __builder.AddAttribute(76, "class", "update-banner alert alert-info alert-dismissible mb-0 rounded-0 py-2 px-3 d-flex align-items-center");
                __builder.AddAttribute(77, "b-8hn4bji4t0");
                __builder.AddMarkupContent(78, "<i class=\"bi bi-arrow-repeat me-2\" b-8hn4bji4t0></i>\n                ");
                __builder.OpenElement(79, "span");
                __builder.AddAttribute(80, "class", "flex-grow-1");
                __builder.AddAttribute(81, "b-8hn4bji4t0");
                __builder.AddMarkupContent(82, "\n                    Yeni versiyon mevcut: ");
                __builder.OpenElement(83, "strong");
                __builder.AddAttribute(84, "b-8hn4bji4t0");
                __builder.AddContent(85, "v");
                __builder.AddContent(86, updateInfo.LatestVersion);
                __builder.CloseElement();
                if (!string.IsNullOrEmpty(updateInfo.ReleaseNotes))
                {
                    __builder.OpenElement(87, "small");
                    __builder.AddAttribute(88, "class", "text-muted ms-2");
                    __builder.AddAttribute(89, "b-8hn4bji4t0");
                    __builder.AddMarkupContent(90, "— ");
                    __builder.AddContent(91, updateInfo.ReleaseNotes);
                    __builder.CloseElement();
                }
                __builder.CloseElement();
                if (isDownloading)
                {
                    __builder.OpenElement(92, "div");
                    __builder.AddAttribute(93, "class", "d-flex align-items-center gap-2 me-2");
                    __builder.AddAttribute(94, "b-8hn4bji4t0");
                    __builder.OpenElement(95, "div");
                    __builder.AddAttribute(96, "class", "progress");
                    __builder.AddAttribute(97, "style", "width:120px;height:6px;");
                    __builder.AddAttribute(98, "b-8hn4bji4t0");
                    __builder.OpenElement(99, "div");
                    __builder.AddAttribute(100, "class", "progress-bar progress-bar-striped progress-bar-animated");
                    // downloadProgress is used as a percentage, e.g. 45 gives "width:45%".
                    __builder.AddAttribute(101, "style", "width:" + downloadProgress + "%");
                    __builder.AddAttribute(102, "b-8hn4bji4t0");
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(103, "\n                        ");
                    __builder.OpenElement(104, "small");
                    __builder.AddAttribute(105, "b-8hn4bji4t0");
                    __builder.AddContent(106, downloadProgress);
                    __builder.AddContent(107, "%");
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                else if (downloadedPath is not null)
                {
                    __builder.OpenElement(108, "button");
                    __builder.AddAttribute(109, "class", "btn btn-success btn-sm me-2");
                    __builder.AddAttribute<MouseEventArgs>(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LaunchUpdate));
                    __builder.AddAttribute(111, "b-8hn4bji4t0");
                    __builder.AddMarkupContent(112, "<i class=\"bi bi-play-fill me-1\" b-8hn4bji4t0></i>Kur\n                    ");
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(113, "button");
                    __builder.AddAttribute(114, "class", "btn btn-primary btn-sm me-2");
                    __builder.AddAttribute<MouseEventArgs>(115, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartDownload));
                    __builder.AddAttribute(116, "b-8hn4bji4t0");
                    __builder.AddMarkupContent(117, "<i class=\"bi bi-download me-1\" b-8hn4bji4t0></i>Guncelle\n                    ");
                    __builder.CloseElement();
                }
                // Mandatory updates have no close button, so the banner stays until the update is
                // installed.
                if (!updateInfo.IsMandatory)
                {
                    __builder.OpenElement(118, "button");
                    __builder.AddAttribute(119, "type", "button");
                    __builder.AddAttribute(120, "class", "btn-close btn-close-sm");
                    __builder.AddAttribute<MouseEventArgs>(121, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DismissUpdate));
                    __builder.AddAttribute(122, "b-8hn4bji4t0");
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.OpenElement(123, "main");
            __builder.AddAttribute(124, "class", "main-content");
            __builder.AddAttribute(125, "b-8hn4bji4t0");
            __builder.AddContent(126, Body);
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.AddMarkupContent(127, "\n\n    ");
            __builder.OpenComponent<IncomingCallNotification>(128);
            __builder.CloseComponent();
            __builder.AddMarkupContent(129, "\n\n    ");
            __builder.OpenComponent<ToastNotification>(130);
            __builder.CloseComponent();
            __builder.CloseElement();
        }

        [global::Microsoft.AspNetCore.Components.InjectAttribute] private RecordingUploadService RecordingUpload { get; set; } 
#nullable restore
#line 8 "Layout/MainLayout.razor"
       
    /// <summary>
    /// Start value before the hub connects; HandleConnectionStateChanged and OnAfterRenderAsync
    /// move it between 1 and 2.
    /// </summary>
    private int currentStatusId = 1;
    private string agentName = "...";
    private string agentRole = "";
    private bool statusDropdownOpen;
    private AppVersionInfoDto? updateInfo;
    private bool isDownloading;
    private int downloadProgress;
    private string? downloadedPath;
    private bool isEndingSession;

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
    /// An unknown id falls back to the offline look instead of throwing.
    /// </summary>
    private string currentStatusCss => AgentStatuses.GetById(currentStatusId)?.CssClass ?? "offline";
    private string currentStatusIcon => AgentStatuses.GetById(currentStatusId)?.Icon ?? "bi-circle-fill";
    private string currentStatusText
    {
        get
        {
            var ts = AgentStatuses.GetById(currentStatusId);
            if (ts is null) return "Cevrimdisi";
            return StatusDisplayNames.TryGetValue(ts.SystemName, out var display) ? display : ts.SystemName;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // All setup runs once, after the first render, because Storage and the hub calls are async
        // and need the component live.
        if (firstRender)
        {
            var pwFlag = await Storage.GetAsync("must_change_pw");
            // A pending forced password change redirects before any hub subscription or
            // connection. The return means this layout never connects in that case.
            if (pwFlag == "true")
            {
                NavigationManager.NavigateTo("/change-password", false);
                return;
            }

            var name = await AuthService.GetFullNameAsync();
            agentName = name ?? "Kullanici";

            await PermService.LoadAsync();
            var role = CustomerRoles.GetById(PermService.CustomerRoleId);
            agentRole = role?.Description ?? "Operator";

            // Handlers are attached before ConnectAsync so that state changes raised during the
            // connect are not missed.
            HubService.OnAgentStatusChanged += HandleAgentStatusChanged;
            HubService.OnConnectionStateChanged += HandleConnectionStateChanged;
            HubService.OnConcurrentLoginBlocked += HandleConcurrentLoginBlocked;
            HubService.OnForceLogout += HandleForceLogout;
            SessionEvents.SessionInvalidated += HandleSessionInvalidated;
            UpdateSvc.UpdateAvailable += OnUpdateAvailable;
            UpdateSvc.DownloadProgressChanged += OnDownloadProgress;
            UpdateSvc.DownloadCompleted += OnDownloadCompleted;

            // When the hub is still disconnected here, the status stays 1 until a Connected event
            // arrives.
            await HubService.ConnectAsync();

            if (HubService.IsConnected)
                currentStatusId = 2;

            // Not awaited, so a slow or failing check never blocks startup; a result arrives
            // through the UpdateAvailable event.
            _ = UpdateSvc.CheckForUpdateAsync();

            StateHasChanged();
        }
    }

    private void HandleAgentStatusChanged(AgentStatusUpdate update)
    {
        // The hub sends every agent's change; only this agent's moves the badge.
        if (update.UserId == PermService.UserId)
            currentStatusId = update.StatusId;
        // Events can arrive off the renderer's context; InvokeAsync moves the re-render onto it.
        InvokeAsync(StateHasChanged);
    }

    private void HandleConnectionStateChanged(HubConnectionState state)
    {
        // Only Connected and Disconnected change the status; transitional states such as
        // Reconnecting leave it as it is.
        if (state == HubConnectionState.Connected)
            currentStatusId = 2;
        else if (state == HubConnectionState.Disconnected)
            currentStatusId = 1;

        InvokeAsync(StateHasChanged);
    }

    private async Task ChangeStatus(int statusId)
    {
        statusDropdownOpen = false;
        // Set locally before the server call, so the badge changes at once. If UpdateStatusAsync
        // fails, the badge keeps the new value anyway.
        currentStatusId = statusId;
        await HubService.UpdateStatusAsync(statusId);
    }

    private void ToggleStatusDropdown()
    {
        statusDropdownOpen = !statusDropdownOpen;
    }

    private void CloseStatusDropdown() => statusDropdownOpen = false;

    private async Task HandleForceLogout()
    {
        // The token is not revoked here: the server already ended this session in favour of
        // another device.
        await EndAuthenticatedSessionAsync("Bu kullanici baska bir cihazda oturum acti.", revokeServerToken: false);
    }

    private void HandleConcurrentLoginBlocked(string message)
    {
        Toast.ShowWarning(string.IsNullOrWhiteSpace(message)
            ? "Aktif gorusme nedeniyle yeni giris reddedildi."
            : message);
    }

    private async Task HandleLogout()
    {
        await EndAuthenticatedSessionAsync("Cikis yapildi.", revokeServerToken: true);
    }

    private Task HandleSessionInvalidated(string reason)
    {
        return EndAuthenticatedSessionAsync(reason, revokeServerToken: false);
    }

    /// <summary>
    /// Single path for every way a session ends. The order is: check recording work, release the
    /// SIP account, dispose SIP, disconnect the hub, clear auth, then reload to /login.
    /// </summary>
    private async Task EndAuthenticatedSessionAsync(string? reason, bool revokeServerToken)
    {
        // Reentrancy guard: a forced logout and a user logout arriving together run the teardown
        // only once.
        if (isEndingSession) return;

        isEndingSession = true;
        try
        {
            if (!await EnsureRecordingWorkSafeBeforeSessionEndAsync(revokeServerToken))
            {
                // The user stays signed in. The flag is cleared so a later attempt can run;
                // finally clears it as well.
                isEndingSession = false;
                return;
            }

            // Each release step is best effort and swallows its own failure, so one failing step
            // never stops the local sign-out.
            try { await Http.PostAsync("api/sipaccounts/my/release", null); } catch { }
            try { await SipService.DisposeAsync(); } catch { }
            try { await HubService.DisconnectAsync(); } catch { }

            // A user logout revokes the token on the server. Forced or invalidated sessions only
            // clear local state.
            if (revokeServerToken)
                await AuthService.LogoutAsync();
            else
                await AuthService.ForceLogoutAsync();

            // Only externally caused endings show their reason; a plain logout needs no warning.
            if (!revokeServerToken && !string.IsNullOrWhiteSpace(reason))
                Toast.ShowWarning(reason);

            // forceLoad reloads the whole app, dropping every in-memory service state from the
            // ended session.
            await InvokeAsync(() =>
            {
                NavigationManager.NavigateTo("/login", forceLoad: true);
            });
        }
        finally
        {
            isEndingSession = false;
        }
    }

    /// <summary>
    /// Returns false, and tells the user why, whenever ending the session now could lose a
    /// recording. The parameter only picks the message text.
    /// </summary>
    private async Task<bool> EnsureRecordingWorkSafeBeforeSessionEndAsync(bool userRequestedLogout)
    {
        if (SipService.IsInCall || SipService.IsRecording)
        {
            Toast.ShowWarning("Aktif gorusme veya ses kaydi tamamlanmadan cikis yapilamaz.");
            return false;
        }

        try
        {
            // The fast path: with nothing pending, no flush is attempted.
            if (!await RecordingUpload.HasAnyPendingRequiredUploadsAsync())
                return true;

            Toast.ShowInfo("Bekleyen ses kaydi uploadlari tamamlanmadan cikis yapilmayacak. Lutfen bekleyin.");

            // One flush is bounded to 60 seconds. A timeout surfaces as OperationCanceledException
            // and blocks the logout.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await BackgroundSync.FlushOnceAsync(cts.Token);

            // Checked again because the flush can leave required uploads pending.
            if (!await RecordingUpload.HasAnyPendingRequiredUploadsAsync())
                return true;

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
            Toast.ShowWarning("Ses kaydi upload kontrolu tamamlanamadi. Kayitlar kaybolmasin diye cikis yapilmadi.");
            return false;
        }
    }

    private void OnUpdateAvailable(AppVersionInfoDto info)
    {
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
        isDownloading = false;
        InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// isDownloading is cleared by the DownloadCompleted event, not here.
    /// </summary>
    private async Task StartDownload()
    {
        isDownloading = true;
        downloadProgress = 0;
        downloadedPath = await UpdateSvc.DownloadUpdateAsync();
    }

    private async Task LaunchUpdate()
    {
        if (downloadedPath is not null)
        {
            // Starting the installer is treated like a logout, under the same call, recording and
            // upload checks.
            if (!await EnsureRecordingWorkSafeBeforeSessionEndAsync(userRequestedLogout: true))
                return;

            UpdateSvc.LaunchInstaller(downloadedPath);
        }
    }

    private void DismissUpdate()
    {
        // Only hides the banner for this layout instance; nothing here stops a later check from
        // showing it again.
        updateInfo = null;
    }

    /// <summary>
    /// Detaches every handler so the services stop calling into a disposed component. Removing a
    /// handler that was never added, as after the password redirect, is a no-op.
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

#line default
#line hidden
#nullable disable
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ToastService Toast { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private WindowsSessionEvents SessionEvents { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private AuthenticationStateProvider AuthStateProvider { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private UpdateService UpdateSvc { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private SecureStorage Storage { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private global::Microsoft.AspNetCore.Components.NavigationManager NavigationManager { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private HttpClient Http { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private ISipService SipService { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private WindowsPermissionService PermService { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private WindowsHubService HubService { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private WindowsAuthService AuthService { get; set; } 
        [global::Microsoft.AspNetCore.Components.InjectAttribute] private BackgroundSyncService BackgroundSync { get; set; } 
    }
}
#pragma warning restore 1591
