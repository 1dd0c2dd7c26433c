/*
 * Builds a dashboard page directly through a RenderTreeBuilder. Users with the operator or
 * team-leader role see quick links, connection status cards, today's call counts and a table of
 * recent calls. Everyone else sees a static notice that points to the web panels. Initialization
 * loads permissions first. For the two roles it then fetches the stats response once and starts a
 * 60-second timer that reloads it and asks for a re-render. The shared stats field stays null
 * until the first load ends, and Dispose raises a flag and stops the timer when the page is left.
 */
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using System.Net.Http.Json;

namespace CallCenter.Windows.Pages;

[Authorize]
[Route("/dashboard-old")]
public class Dashboard : ComponentBase, IDisposable
{
    [Inject] private WindowsHubService HubService { get; set; } = default!;
    [Inject] private ISipService SipService { get; set; } = default!;
    [Inject] private WindowsPermissionService PermService { get; set; } = default!;
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private HttpClient Http { get; set; } = default!;

    private MyStatsResponse? stats;
    private System.Threading.Timer? refreshTimer;
    private bool disposed;

    /// <summary>
    /// True for either the operator or the team-leader role id. Both the choice of view and the
    /// decision to load stats and start the timer depend on it, so it is only meaningful after
    /// PermService.LoadAsync has run.
    /// </summary>
    private bool IsOperator => PermService.CustomerRoleId == CustomerRoles.Operator.Id || PermService.CustomerRoleId == CustomerRoles.TeamLeader.Id;

    /// <summary>
    /// Fixed HTML fragments passed to AddMarkupContent, which inserts them as raw markup. They
    /// carry no data, so only the parts that vary are built element by element.
    /// </summary>
    private const string QuickLinksMarkup =
        "<div class=\"row g-3 mb-3\"><div class=\"col-12\"><div class=\"d-flex gap-2 flex-wrap\">" +
        "<a href=\"dialer\" class=\"btn btn-primary btn-lg\"><i class=\"bi bi-telephone-fill me-2\"></i>Cagri Takip</a>\n" +
        "<a href=\"contacts\" class=\"btn btn-outline-primary btn-lg\"><i class=\"bi bi-person-vcard-fill me-2\"></i>Rehber</a>\n" +
        "<a href=\"calls/history\" class=\"btn btn-outline-secondary btn-lg\"><i class=\"bi bi-clock-history me-2\"></i>Arama Gecmisi</a>" +
        "</div></div></div>";

    private const string RecentCallsHeaderMarkup =
        "<div class=\"card-header bg-white border-bottom d-flex justify-content-between align-items-center\">" +
        "<h6 class=\"mb-0\"><i class=\"bi bi-clock-history me-2\"></i>Son Aramalarim</h6>\n" +
        "<a href=\"calls/history\" class=\"btn btn-sm btn-outline-secondary\">Tumu <i class=\"bi bi-arrow-right\"></i></a></div>";

    private const string LoadingMarkup =
        "<div class=\"text-center py-4\"><div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div>\n" +
        "<span class=\"text-muted ms-2 small\">Yukleniyor...</span></div>";

    private const string NoCallsMarkup =
        "<div class=\"text-center text-muted py-4\"><i class=\"bi bi-telephone-x fs-1 d-block mb-2 opacity-25\"></i>\n" +
        "<span>Henuz arama kaydi yok</span></div>";

    private const string TableHeadMarkup =
        "<thead class=\"table-light\"><tr><th style=\"width: 40px;\"></th>\n" +
        "<th>Numara</th>\n<th>Durum</th>\n<th>Sure</th>\n<th>Zaman</th>\n" +
        "<th style=\"width: 40px;\"></th></tr></thead>";

    private const string WebPanelNoticeMarkup =
        "<div class=\"d-flex justify-content-center align-items-center\" style=\"min-height: 60vh;\"><div class=\"text-center\">" +
        "<i class=\"bi bi-display text-primary\" style=\"font-size: 4rem;\"></i>\n" +
        "<h5 class=\"mt-3\">Bu uygulama operatorler icindir</h5>\n" +
        "<p class=\"text-muted\">Yonetim islemleri icin web panelini kullanin.</p>\n" +
        "<div class=\"d-flex gap-2 justify-content-center mt-3\">" +
        "<a href=\"https://crm.example\" target=\"_blank\" class=\"btn btn-primary\"><i class=\"bi bi-box-arrow-up-right me-1\"></i>CRM Paneli</a>\n" +
        "<a href=\"https://cc.example\" target=\"_blank\" class=\"btn btn-outline-primary\"><i class=\"bi bi-box-arrow-up-right me-1\"></i>Web Paneli</a>" +
        "</div></div></div>";

    /// <summary>
    /// Sequence numbers are literal per call site, as render-tree diffing expects. The page title
    /// is always emitted (0-2), then exactly one of the two views: the operator view or the notice
    /// at 3.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Ana Sayfa - CybeNor")));
        builder.CloseComponent();

        if (IsOperator)
        {
            RenderOperatorView(builder);
            return;
        }

        builder.AddMarkupContent(3, WebPanelNoticeMarkup);
    }

    /// <summary>
    /// Sequence ranges are kept apart so the diff can match frames. This method's own frames use
    /// 10-21. The first-row cards start at 100, 120, 140 and 160, each helper using up to 13
    /// numbers from its base. The second-row cards use bases 200-280. Before stats load, every
    /// count shows 0 and every duration shows the dash from FormatDuration.
    /// </summary>
    private void RenderOperatorView(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(10, QuickLinksMarkup);

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "row g-3 mb-3");
        // Read from the services at render time, so these cards only change when the component
        // re-renders, for example on a timer tick.
        AddStatusCard(builder, 100, "SIP Durumu", SipService.IsRegistered,
            "text-success", "text-secondary", "bi-wifi", "bi-wifi-off", "Kayitli", "Bagli degil");
        AddStatusCard(builder, 120, "Sunucu", HubService.IsConnected,
            "text-success", "text-warning", "bi-check-circle-fill", "bi-exclamation-circle-fill", "Bagli", "Baglanmiyor");
        AddValueCard(builder, 140, "col-6 col-md-3", "card border-0 shadow-sm h-100",
            "Bugun Toplam", "fs-4 fw-bold text-primary", stats?.TodayTotalCalls ?? 0);
        AddValueCard(builder, 160, "col-6 col-md-3", "card border-0 shadow-sm h-100",
            "Toplam Sure", "fs-4 fw-bold text-info", FormatDuration(stats?.TodayTotalDurationSeconds ?? 0));
        builder.CloseElement();

        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "row row-cols-2 row-cols-md-5 g-3 mb-3");
        AddValueCard(builder, 200, "col", "card border-0 shadow-sm",
            "Cevaplanan", "fs-5 fw-bold text-success", stats?.TodayAnsweredCalls ?? 0);
        AddValueCard(builder, 220, "col", "card border-0 shadow-sm",
            "Cevapsiz", "fs-5 fw-bold text-danger", stats?.TodayMissedCalls ?? 0);
        AddValueCard(builder, 240, "col", "card border-0 shadow-sm",
            "Giden", "fs-5 fw-bold text-primary", stats?.TodayOutboundCalls ?? 0);
        AddValueCard(builder, 260, "col", "card border-0 shadow-sm",
            "Gelen", "fs-5 fw-bold text-info", stats?.TodayInboundCalls ?? 0);
        AddValueCard(builder, 280, "col", "card border-0 shadow-sm",
            "Ort. Sure", "fs-5 fw-bold text-secondary", FormatDuration(stats?.TodayAvgDurationSeconds ?? 0));
        builder.CloseElement();

        builder.OpenElement(15, "div");
        builder.AddAttribute(16, "class", "card border-0 shadow-sm");
        builder.AddMarkupContent(17, RecentCallsHeaderMarkup);
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card-body p-0");

        // stats is null only until the first LoadStats returns. After that the card shows either
        // the empty-list message or the table.
        if (stats == null)
        {
            builder.AddMarkupContent(20, LoadingMarkup);
        }
        else if (stats.RecentCalls.Count == 0)
        {
            builder.AddMarkupContent(21, NoCallsMarkup);
        }
        else
        {
            RenderRecentCalls(builder, stats);
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The loop reuses the same sequence numbers 310-334 for every row, as is usual for loops in a
    /// render tree. With no key given, rows are matched by position when the list changes between
    /// refreshes.
    /// </summary>
    private void RenderRecentCalls(RenderTreeBuilder builder, MyStatsResponse current)
    {
        builder.OpenElement(300, "div");
        builder.AddAttribute(301, "class", "table-responsive");
        builder.OpenElement(302, "table");
        builder.AddAttribute(303, "class", "table table-hover table-sm mb-0");
        builder.AddMarkupContent(304, TableHeadMarkup);
        builder.OpenElement(305, "tbody");

        foreach (var call in current.RecentCalls)
        {
            var direction = CallDirections.GetById(call.DirectionId);
            var status = CallStatuses.GetById(call.StatusId);
            // For an inbound call the other party is the caller. For any other direction it is the callee.
            // The same number feeds both the display cell and the call-back link.
            var number = call.DirectionId == CallDirections.Inbound.Id ? call.CallerNumber : call.CalleeNumber;

            builder.OpenElement(310, "tr");

            builder.OpenElement(311, "td");
            builder.AddAttribute(312, "class", "text-center");
            builder.OpenElement(313, "i");
            // An unknown direction id gives the plain telephone icon and no extra class, because
            // the null-conditional yields null and concatenates as an empty string.
            builder.AddAttribute(314, "class", "bi " + (direction?.Icon ?? "bi-telephone") + " " + direction?.CssClass);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(315, "td");
            builder.OpenElement(316, "span");
            builder.AddAttribute(317, "class", "fw-medium");
            builder.AddContent(318, number);
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(319, "td");
            builder.OpenElement(320, "span");
            // An unknown status id falls back to a grey badge. The badge text comes from the row's
            // status name through GetStatusName, not from this lookup.
            builder.AddAttribute(321, "class", "badge " + (status?.CssClass ?? "bg-secondary") + " rounded-pill");
            builder.AddContent(322, GetStatusName(call.StatusName));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(323, "td");
            builder.AddAttribute(324, "class", "text-muted");
            builder.AddContent(325, FormatDuration(call.DurationSeconds));
            builder.CloseElement();

            builder.OpenElement(326, "td");
            builder.AddAttribute(327, "class", "text-muted small");
            builder.AddContent(328, FormatTimeAgo(call.StartedAt));
            builder.CloseElement();

            builder.OpenElement(329, "td");
            builder.OpenElement(330, "a");
            // The number is appended as it stands, so the dialer page receives whichever party was
            // picked above.
            builder.AddAttribute(331, "href", "dialer?number=" + number);
            builder.AddAttribute(332, "class", "btn btn-sm btn-link text-success p-0");
            builder.AddAttribute(333, "title", "Geri ara");
            builder.AddMarkupContent(334, "<i class=\"bi bi-telephone-fill\"></i>");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Builds one card in which colour, icon and text each pick their ok or fail variant from the
    /// same flag. It uses sequence numbers seq through seq+12, so callers must space their bases at
    /// least 13 apart.
    /// </summary>
    private static void AddStatusCard(RenderTreeBuilder builder, int seq, string label, bool ok,
        string okClass, string failClass, string okIcon, string failIcon, string okText, string failText)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", "col-6 col-md-3");
        builder.OpenElement(seq + 2, "div");
        builder.AddAttribute(seq + 3, "class", "card border-0 shadow-sm h-100");
        builder.OpenElement(seq + 4, "div");
        builder.AddAttribute(seq + 5, "class", "card-body text-center py-2");
        builder.AddMarkupContent(seq + 6, "<div class=\"text-muted small\">" + label + "</div>\n");
        builder.OpenElement(seq + 7, "div");
        builder.AddAttribute(seq + 8, "class", "fs-5 fw-bold " + (ok ? okClass : failClass));
        builder.OpenElement(seq + 9, "i");
        builder.AddAttribute(seq + 10, "class", "bi " + (ok ? okIcon : failIcon) + " me-1");
        builder.CloseElement();
        builder.AddMarkupContent(seq + 11, "\n");
        builder.AddContent(seq + 12, ok ? okText : failText);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// value is typed as object so that both raw counts and preformatted duration strings go
    /// through AddContent. It uses sequence numbers seq through seq+9.
    /// </summary>
    private static void AddValueCard(RenderTreeBuilder builder, int seq, string columnClass, string cardClass,
        string label, string valueClass, object value)
    {
        builder.OpenElement(seq, "div");
        builder.AddAttribute(seq + 1, "class", columnClass);
        builder.OpenElement(seq + 2, "div");
        builder.AddAttribute(seq + 3, "class", cardClass);
        builder.OpenElement(seq + 4, "div");
        builder.AddAttribute(seq + 5, "class", "card-body text-center py-2");
        builder.AddMarkupContent(seq + 6, "<div class=\"text-muted small\">" + label + "</div>\n");
        builder.OpenElement(seq + 7, "div");
        builder.AddAttribute(seq + 8, "class", valueClass);
        builder.AddContent(seq + 9, value);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Order matters here. Permissions must load before IsOperator is checked, and the first stats
    /// load is awaited before the timer exists. That makes the first timer tick come 60 seconds
    /// after the initial data, not on top of it.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await PermService.LoadAsync();
        
        if (IsOperator)
        {
            await LoadStats();
            // A page left during that load was disposed before any timer existed.
            if (disposed) return;
            // The timer callback runs on a thread-pool thread, so StateHasChanged is routed
            // through InvokeAsync to run on the renderer's dispatcher. The reload itself happens
            // off that dispatcher.
            refreshTimer = new System.Threading.Timer(async _ =>
            {
                await LoadStats();
                await InvokeAsync(StateHasChanged);
            }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }
    }

    /// <summary>
    /// Any failure keeps the previous stats when some have already loaded. Only when nothing has
    /// loaded yet is an empty response stored, so the loading spinner gives way to the other
    /// states.
    /// </summary>
    private async Task LoadStats()
    {
        try
        {
            stats = await Http.GetFromJsonAsync<MyStatsResponse>("api/calls/my-stats");
        }
        catch { stats ??= new MyStatsResponse(); }
    }

    /// <summary>
    /// Case-insensitive lookup that returns the input unchanged when no translation exists. For
    /// example, "completed" becomes "Tamamlandi" and "Queued" stays "Queued".
    /// </summary>
    private string GetStatusName(string systemName)
        => StatusNames.GetValueOrDefault(systemName, systemName);

    /// <summary>
    /// Holds display names for call statuses and also for the two direction names, all keyed by
    /// their system names.
    /// </summary>
    private static readonly Dictionary<string, string> StatusNames = new(StringComparer.OrdinalIgnoreCase)
    {
        { "Ringing", "Caliyor" }, { "InProgress", "Devam Ediyor" }, { "OnHold", "Beklemede" },
        { "Transferred", "Transfer" }, { "Completed", "Tamamlandi" }, { "Missed", "Cevapsiz" },
        { "Failed", "Basarisiz" }, { "Inbound", "Gelen" }, { "Outbound", "Giden" }
    };

    /// <summary>
    /// Zero or negative input returns "-". Otherwise hours appear only when nonzero, with minutes
    /// and seconds zero-padded after them. For example, 75 gives "1:15" and 3725 gives "1:02:05".
    /// </summary>
    private static string FormatDuration(int seconds)
    {
        if (seconds <= 0) return "-";
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.Hours > 0 ? $"{ts.Hours}:{ts.Minutes:D2}:{ts.Seconds:D2}" : $"{ts.Minutes}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// Expects a UTC time and compares it with the current UTC clock. 30 seconds ago gives "Az
    /// once", 45 minutes gives "45 dk once", and 90 minutes gives a TotalHours of 1.5, truncated to
    /// "1 saat once". From 24 hours on, the time is shown in local time as day.month hour:minute. A
    /// time in the future gives a negative difference and so falls into the first branch.
    /// </summary>
    private static string FormatTimeAgo(DateTime utcTime)
    {
        var diff = DateTime.UtcNow - utcTime;
        if (diff.TotalMinutes < 1) return "Az once";
        if (diff.TotalMinutes < 60) return $"{(int)diff.TotalMinutes} dk once";
        if (diff.TotalHours < 24) return $"{(int)diff.TotalHours} saat once";
        return utcTime.ToLocalTime().ToString("dd.MM HH:mm");
    }

    /// <summary>
    /// This stops the refresh timer when the page is left, so no further loads or re-renders reach
    /// a disposed component; one not made yet is never made.
    /// </summary>
    public void Dispose()
    {
        // Set before the timer is stopped so that an OnInitializedAsync still awaiting its first
        // load sees it when it resumes.
        disposed = true;
        // The timer is null for users outside the two roles and for pages left before the first
        // load finished; in both cases there is nothing to stop.
        refreshTimer?.Dispose();
    }
}
