/*
 * Blazor page that shows a local call report, built by hand in BuildRenderTree rather than from
 * Razor markup: date filters, four stat cards and a paged table of call records. On first load it
 * loads the user's permissions and sends anyone without the LocalReports module to the dashboard.
 * Otherwise, if the report service is available, it loads the default last-seven-days report.
 * LoadReport fetches both the stats and page 1, while the paging buttons refetch only the records
 * through LoadCallRecords. The fields for dates, page, stats and records drive both the rendering
 * and the queries. There is no total count, so a full page of 25 rows is what signals that another
 * page may exist.
 */
using System.Globalization;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using CallCenter.Windows.Services;
using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.Pages;

/// <summary>
/// The attribute only requires a signed-in user; the module permission is checked separately in
/// OnInitializedAsync.
/// </summary>
[Authorize]
[Route("/reports/local")]
public class LocalReports : ComponentBase
{
    [Inject] private NavigationManager NavigationManager { get; set; } = default!;
    [Inject] private WindowsPermissionService PermService { get; set; } = default!;
    [Inject] private ToastService Toast { get; set; } = default!;
    [Inject] private LocalReportService ReportService { get; set; } = default!;

    /// <summary>
    /// The same format is used to write the input's value and to parse it back. It matches the
    /// value format of an HTML date input, and the invariant culture keeps parsing independent of
    /// the user's locale.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>
    /// Only the date part of these fields is used later; the query range runs from the start of
    /// dateFrom to the last second of dateTo.
    /// </summary>
    private DateTime dateFrom = DateTime.Today.AddDays(-7);
    private DateTime dateTo = DateTime.Today;
    /// <summary>
    /// While true, the Report button is disabled and its label switches to the loading text.
    /// </summary>
    private bool isLoading;
    /// <summary>
    /// 1-based page index, sent to the service together with pageSize.
    /// </summary>
    private int currentPage = 1;
    /// <summary>
    /// Also serves as the threshold for showing and enabling the Next button.
    /// </summary>
    private const int pageSize = 25;
    /// <summary>
    /// Both start empty, so any render before the first load shows zero counts and the "no records"
    /// row.
    /// </summary>
    private LocalCallStats stats = new();
    private List<LocalCallRecord> callRecords = new();

    /// <summary>
    /// Each section gets its own sequence number and opens a region, so the numbers inside every
    /// helper can restart at 0 without clashing. The three CloseElement calls at the end match the
    /// three divs opened first.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "container-fluid py-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "row");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "col-12");
        builder.AddMarkupContent(6, "<h5 class=\"mb-3\"><i class=\"bi bi-bar-chart-fill me-2\"></i>Lokal Raporlar</h5>");

        // With no local database only the warning is rendered, and OnInitializedAsync skips
        // loading too.
        if (!ReportService.IsAvailable)
        {
            builder.AddMarkupContent(7,
                "<div class=\"alert alert-warning d-flex align-items-start\">" +
                "<i class=\"bi bi-exclamation-triangle-fill me-2 mt-1\"></i>" +
                "<div><strong>Lokal veritabani yapilandirilmamis!</strong><br>" +
                "Lokal veritabani kullanamiyorsunuz. Lütfen yöneticiyle iletisime gecin.</div></div>");
        }
        else
        {
            RenderFilters(builder, 8);
            RenderStats(builder, 9);
            RenderRecords(builder, 10);
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderFilters(RenderTreeBuilder builder, int sequence)
    {
        // The region gives this block its own sequence-number scope, separate from the caller's.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card shadow-sm mb-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-body");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "row g-2 align-items-end");

        // The setters only write the fields; editing a date does not reload anything until Report
        // or a quick-range button is pressed.
        RenderDateInput(builder, 6, "Baslangic", dateFrom, value => dateFrom = value);
        RenderDateInput(builder, 7, "Bitis", dateTo, value => dateTo = value);

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "col-auto");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn-primary btn-sm");
        // Because the callback is bound to this component, Blazor re-renders once LoadReport's
        // task completes.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadReport));
        // A false value makes Blazor omit the disabled attribute altogether.
        builder.AddAttribute(13, "disabled", isLoading);
        builder.AddMarkupContent(14, "<i class=\"bi bi-search me-1\"></i>");
        builder.AddContent(15, isLoading ? "Yukleniyor..." : "Raporla");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "col-auto");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "btn-group btn-group-sm");
        RenderQuickRangeButton(builder, 20, "Bugun", 0);
        RenderQuickRangeButton(builder, 21, "Son 7 Gun", 7);
        RenderQuickRangeButton(builder, 22, "Son 30 Gun", 30);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderDateInput(RenderTreeBuilder builder, int sequence, string label, DateTime value, Action<DateTime> setter)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-auto");
        builder.AddMarkupContent(2, $"<label class=\"form-label small fw-bold\">{label}</label>");
        builder.OpenElement(3, "input");
        builder.AddAttribute(4, "type", "date");
        builder.AddAttribute(5, "class", "form-control form-control-sm");
        builder.AddAttribute(6, "value", BindConverter.FormatValue(value, DateFormat, CultureInfo.InvariantCulture));
        builder.AddAttribute(7, "onchange", EventCallback.Factory.CreateBinder(this, setter, value, DateFormat, CultureInfo.InvariantCulture));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Each button captures its own days value and hands it to SetQuickRange.
    /// </summary>
    private void RenderQuickRangeButton(RenderTreeBuilder builder, int sequence, string text, int days)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "btn btn-outline-secondary");
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetQuickRange(days)));
        builder.AddContent(3, text);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void RenderStats(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "row g-3 mb-3");
        RenderStatCard(builder, 2, "text-primary", stats.TotalCalls, "Toplam Arama");
        RenderStatCard(builder, 3, "text-success", stats.AnsweredCalls, "Cevaplanan");
        RenderStatCard(builder, 4, "text-warning", stats.MissedCalls, "Cevapsiz");
        RenderStatCard(builder, 5, "text-info", FormatDuration(stats.AvgDurationSeconds), "Ort. Sure");
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The value is typed as object so the integer counts and the formatted duration string can
    /// share one card layout.
    /// </summary>
    private static void RenderStatCard(RenderTreeBuilder builder, int sequence, string colorClass, object value, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "col-6 col-md-3");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card shadow-sm text-center");
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "card-body");
        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "fs-3 fw-bold " + colorClass);
        builder.AddContent(8, value);
        builder.CloseElement();
        builder.AddMarkupContent(9, $"<div class=\"text-muted small\">{label}</div>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// The header badge shows the current page number. The placeholder row spans 8 columns to match
    /// the 8 header cells. Sequence numbers repeat on every loop pass, as the diffing of repeated
    /// rows requires.
    /// </summary>
    private void RenderRecords(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "card shadow-sm");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "card-header d-flex justify-content-between align-items-center");
        builder.AddMarkupContent(4, "<span><i class=\"bi bi-table me-1\"></i>Cagri Kayitlari</span>");
        builder.OpenElement(5, "span");
        builder.AddAttribute(6, "class", "badge bg-secondary");
        builder.AddContent(7, "Sayfa ");
        builder.AddContent(8, currentPage);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(9, "div");
        builder.AddAttribute(10, "class", "card-body p-0");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "table-responsive");
        builder.OpenElement(13, "table");
        builder.AddAttribute(14, "class", "table table-hover table-sm mb-0");
        builder.AddMarkupContent(15,
            "<thead class=\"table-light\"><tr><th>Tarih</th><th>Yon</th><th>Arayan</th><th>Aranan</th>" +
            "<th>Durum</th><th>Sure</th><th>Temsilci</th><th>Senkron</th></tr></thead>");
        builder.OpenElement(16, "tbody");

        if (callRecords.Count == 0)
        {
            builder.AddMarkupContent(17,
                "<tr><td colspan=\"8\" class=\"text-center text-muted py-4\">" +
                "<i class=\"bi bi-inbox fs-3 d-block mb-2\"></i>Kayit bulunamadi</td></tr>");
        }

        foreach (var record in callRecords)
        {
            builder.OpenElement(18, "tr");

            builder.OpenElement(19, "td");
            builder.AddAttribute(20, "class", "small");
            // Converted to the machine's local time, then shown as day.month.year hours:minutes.
            builder.AddContent(21, record.StartedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));
            builder.CloseElement();

            builder.OpenElement(22, "td");
            builder.OpenElement(23, "i");
            // Any direction other than exactly "Inbound" gets the outbound icon.
            builder.AddAttribute(24, "class", "bi " + (record.Direction == "Inbound"
                ? "bi-telephone-inbound-fill text-success"
                : "bi-telephone-outbound-fill text-primary"));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(25, "td");
            builder.AddAttribute(26, "class", "font-monospace small");
            builder.AddContent(27, record.CallerNumber);
            builder.CloseElement();

            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "class", "font-monospace small");
            builder.AddContent(30, record.CalleeNumber);
            builder.CloseElement();

            builder.OpenElement(31, "td");
            builder.OpenElement(32, "span");
            builder.AddAttribute(33, "class", "badge " + GetStatusBadgeClass(record.Status));
            builder.AddContent(34, GetStatusText(record.Status));
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(35, "td");
            builder.AddAttribute(36, "class", "small");
            builder.AddContent(37, FormatDuration(record.DurationSeconds));
            builder.CloseElement();

            builder.OpenElement(38, "td");
            builder.AddAttribute(39, "class", "small");
            // A null agent name is shown as a dash.
            builder.AddContent(40, record.AgentName ?? "-");
            builder.CloseElement();

            builder.OpenElement(41, "td");
            // The two branches use different sequence numbers (42 and 43), so a change in sync
            // state replaces the icon frame.
            if (record.IsSyncedToBackend)
                builder.AddMarkupContent(42, "<i class=\"bi bi-cloud-check-fill text-success\" title=\"Senkronlandi\"></i>");
            else
                builder.AddMarkupContent(43, "<i class=\"bi bi-cloud-slash-fill text-warning\" title=\"Bekliyor\"></i>");
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Example: page 1 returns 25 rows, so the footer appears with Next enabled; page 2 returns
        // 10, so Next is disabled and Prev is enabled. If there are exactly 25 records, Next opens
        // an empty page 2.
        if (callRecords.Count >= pageSize || currentPage > 1)
        {
            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "card-footer d-flex justify-content-between");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, PrevPage));
            builder.AddAttribute(49, "disabled", currentPage <= 1);
            builder.AddMarkupContent(50, "<i class=\"bi bi-chevron-left\"></i> Onceki");
            builder.CloseElement();
            builder.OpenElement(51, "button");
            builder.AddAttribute(52, "class", "btn btn-sm btn-outline-secondary");
            builder.AddAttribute(53, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, NextPage));
            builder.AddAttribute(54, "disabled", callRecords.Count < pageSize);
            builder.AddMarkupContent(55, "Sonraki <i class=\"bi bi-chevron-right\"></i>");
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseRegion();
    }

    /// <summary>
    /// Permissions must be loaded before HasModule is asked. The return stops any data load after
    /// the redirect, which neither forces a reload nor replaces the history entry.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await PermService.LoadAsync();
        if (!PermService.HasModule(AppModule.LocalReports))
        {
            NavigationManager.NavigateTo("/dashboard", false, false);
            return;
        }

        if (ReportService.IsAvailable)
            await LoadReport();
    }

    /// <summary>
    /// Resets to page 1 because the date range may have changed. StateHasChanged runs before the
    /// first await so the disabled button and loading label are shown right away. Stats are fetched
    /// before records, so a failure in the stats call leaves the previous records in place. Any
    /// exception becomes a toast, and the finally block clears isLoading.
    /// </summary>
    private async Task LoadReport()
    {
        isLoading = true;
        currentPage = 1;
        StateHasChanged();

        try
        {
            // Example: with dateTo on day D, toEnd is 23:59:59 on day D, so the whole end day is
            // included.
            var toEnd = dateTo.Date.AddDays(1).AddSeconds(-1);

            stats = await ReportService.GetCallStatsAsync(dateFrom.Date, toEnd);
            callRecords = await ReportService.GetCallRecordsAsync(
                dateFrom.Date, toEnd, currentPage, pageSize);
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Rapor yukleme hatasi: {ex.Message}");
        }
        finally
        {
            isLoading = false;
        }
    }

    /// <summary>
    /// With 7 days the range runs from today minus 7 through today, which covers 8 calendar days; 0
    /// gives today only.
    /// </summary>
    private async Task SetQuickRange(int days)
    {
        dateTo = DateTime.Today;
        dateFrom = days == 0 ? DateTime.Today : DateTime.Today.AddDays(-days);
        // Awaited, so the render that follows this handler shows the loaded report; errors are
        // handled by the try/catch inside LoadReport.
        await LoadReport();
    }

    private async Task PrevPage()
    {
        // This guard repeats the disabled state of the Prev button.
        if (currentPage <= 1) return;
        await LoadCallRecords(currentPage - 1);
    }

    private async Task NextPage()
    {
        // There is no upper bound here; the Next button is disabled once a page comes back short.
        await LoadCallRecords(currentPage + 1);
    }

    /// <summary>The page changes only once its records have loaded; a failure keeps the shown page.</summary>
    private async Task LoadCallRecords(int page)
    {
        // This takes the current date fields, which may have been edited since the last
        // LoadReport, while the stats stay as that load left them.
        var toEnd = dateTo.Date.AddDays(1).AddSeconds(-1);
        try
        {
            callRecords = await ReportService.GetCallRecordsAsync(
                dateFrom.Date, toEnd, page, pageSize);
            currentPage = page;
        }
        catch (Exception ex)
        {
            Toast.ShowError($"Rapor yukleme hatasi: {ex.Message}");
        }
    }

    /// <summary>
    /// Example: 125 seconds gives "02:05"; 3725 seconds reaches an hour, so it gives "1:02:05".
    /// </summary>
    private static string FormatDuration(double seconds)
    {
        var ts = TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1
            ? ts.ToString(@"h\:mm\:ss")
            : ts.ToString(@"mm\:ss");
    }

    /// <summary>
    /// Lets the int durations of records share the double formatting used for the average.
    /// </summary>
    private static string FormatDuration(int seconds)
        => FormatDuration((double)seconds);

    /// <summary>
    /// Any status not listed, null included, falls back to the grey badge.
    /// </summary>
    private static string GetStatusBadgeClass(string status) => status switch
    {
        "Completed" => "bg-success",
        "Missed" => "bg-warning text-dark",
        "Failed" => "bg-danger",
        "InProgress" => "bg-primary",
        "Ringing" => "bg-info",
        _ => "bg-secondary"
    };

    /// <summary>
    /// An unknown status is shown as its raw text.
    /// </summary>
    private static string GetStatusText(string status) => status switch
    {
        "Completed" => "Tamamlandi",
        "Missed" => "Cevapsiz",
        "Failed" => "Basarisiz",
        "InProgress" => "Devam Ediyor",
        "Ringing" => "Caliyor",
        _ => status
    };
}
