/*
 * Loads call records from the api/calls/history endpoint when the component starts and again on
 * each refresh click, keeping them in callRecords. A filter bar binds a search box and two
 * dropdowns to searchTerm, filterDirection and filterStatus. Each change to one of these
 * re-renders the component, and filteredRecords is recomputed from those fields on every read. The
 * markup is built by hand with RenderTreeBuilder: a spinner while loading, an empty-state message
 * when no rows survive the filters, otherwise a table with one row per record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using CallCenter.Shared.Enums;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace CallCenter.Windows.Components
{
    public class HistoryPanel : ComponentBase
    {
        [Inject]
        private HttpClient Http { get; set; } = default!;
        [Inject]
        private ToastService Toast { get; set; } = default!;

        /// <summary>
        /// Starts true so the first render, which happens before the fetch in OnInitializedAsync
        /// finishes, shows the spinner rather than the empty-state message.
        /// </summary>
        private bool isLoading = true;
        private List<CallHistoryItem> callRecords = new();
        private string searchTerm = "";
        /// <summary>
        /// Zero means no filter. It matches the "0" value of the first option in each dropdown.
        /// </summary>
        private int filterDirection = 0;
        private int filterStatus = 0;

        /// <summary>
        /// Maps a status system name to the label shown in the status dropdown and the table
        /// badges.
        /// </summary>
        private static readonly Dictionary<string, string> StatusNames = new()
        {
            { "Completed", "Tamamlandi" },
            { "Missed", "Cevapsiz" },
            { "Failed", "Basarisiz" },
            { "Transferred", "Transfer" },
        };

        /// <summary>
        /// A name missing from the map is shown as it is. An empty name therefore yields an empty
        /// label.
        /// </summary>
        private string GetTurkishStatus(string systemName) =>
            StatusNames.TryGetValue(systemName, out var name) ? name : systemName;

        /// <summary>
        /// A computed property, so the whole filter and sort runs on every access. BuildRenderTree
        /// reads it once for Count and BuildTable reads it again. The search keeps a record when
        /// either number contains the term, ignoring case. For example, "53" keeps a callee of
        /// "05321234567". The newest StartedAt comes first.
        /// </summary>
        private List<CallHistoryItem> filteredRecords => callRecords
            .Where(r => string.IsNullOrEmpty(searchTerm) || r.CallerNumber.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) || r.CalleeNumber.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .Where(r => filterDirection == 0 || r.DirectionId == filterDirection)
            .Where(r => filterStatus == 0 || r.StatusId == filterStatus)
            .OrderByDescending(r => r.StartedAt)
            .ToList();

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "history-panel-inner");

            // The region gives BuildFilterBar its own sequence-number space, so its numbers 0 to
            // 41 do not collide with the outer 0 to 5.
            builder.OpenRegion(2);
            BuildFilterBar(builder);
            builder.CloseRegion();

            // Loading is checked first, so a refresh hides the previous rows behind the spinner
            // until the fetch finishes.
            if (isLoading)
            {
                builder.AddMarkupContent(3, "<div class=\"text-center py-4\"><div class=\"spinner-border spinner-border-sm text-primary\" role=\"status\"></div></div>");
            }
            else if (filteredRecords.Count == 0)
            {
                // Shown both when nothing was loaded and when the filters exclude every record.
                builder.AddMarkupContent(4, "<div class=\"text-center py-4 text-muted small\"><i class=\"bi bi-clock d-block mb-1\" style=\"font-size: 2rem;\"></i>\r\n            Arama gecmisi bos\r\n        </div>");
            }
            else
            {
                builder.OpenRegion(5);
                BuildTable(builder);
                builder.CloseRegion();
            }

            builder.CloseElement();
        }

        private void BuildFilterBar(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "d-flex gap-2 mb-2 flex-wrap");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "input-group input-group-sm");
            builder.AddAttribute(4, "style", "max-width:160px;");
            builder.AddMarkupContent(5, "<span class=\"input-group-text\"><i class=\"bi bi-search\"></i></span>");
            builder.OpenElement(6, "input");
            builder.AddAttribute(7, "type", "text");
            builder.AddAttribute(8, "class", "form-control");
            builder.AddAttribute(9, "placeholder", "Numara...");
            // The value, the oninput binder and SetUpdatesAttributeName together form a
            // hand-written two-way binding. Using oninput instead of onchange re-filters on every
            // keystroke.
            builder.AddAttribute(10, "value", BindConverter.FormatValue(searchTerm));
            builder.AddAttribute(11, "oninput", EventCallback.Factory.CreateBinder(this, (string value) => searchTerm = value, searchTerm));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(12, "select");
            builder.AddAttribute(13, "class", "form-select form-select-sm");
            builder.AddAttribute(14, "style", "width:auto;");
            builder.AddAttribute(15, "value", BindConverter.FormatValue(filterDirection));
            // The int binder parses the selected option's string value, so "0" clears the filter
            // and a direction Id filters on it.
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => filterDirection = value, filterDirection));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(17, "option");
            builder.AddAttribute(18, "value", "0");
            builder.AddContent(19, "Tumu");
            builder.CloseElement();
            builder.OpenElement(20, "option");
            builder.AddAttribute(21, "value", CallDirections.Inbound.Id);
            builder.AddContent(22, "Gelen");
            builder.CloseElement();
            builder.OpenElement(23, "option");
            builder.AddAttribute(24, "value", CallDirections.Outbound.Id);
            builder.AddContent(25, "Giden");
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(26, "select");
            builder.AddAttribute(27, "class", "form-select form-select-sm");
            builder.AddAttribute(28, "style", "width:auto;");
            builder.AddAttribute(29, "value", BindConverter.FormatValue(filterStatus));
            builder.AddAttribute(30, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => filterStatus = value, filterStatus));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(31, "option");
            builder.AddAttribute(32, "value", "0");
            builder.AddContent(33, "Tumu");
            builder.CloseElement();
            // Only finished statuses are offered. A record with any other status id appears only
            // when "0" is selected.
            foreach (var status in CallStatuses.FinishedStatuses)
            {
                // The sequence numbers repeat on every iteration with no keys, so the renderer
                // diffs these options by position.
                builder.OpenElement(34, "option");
                builder.AddAttribute(35, "value", status.Id);
                builder.AddContent(36, GetTurkishStatus(status.SystemName));
                builder.CloseElement();
            }
            builder.CloseElement();

            builder.OpenElement(37, "button");
            builder.AddAttribute(38, "class", "btn btn-sm btn-outline-secondary ms-auto");
            // The event callback awaits LoadHistory, and the component re-renders when it
            // completes.
            builder.AddAttribute(39, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadHistory));
            builder.AddAttribute(40, "title", "Yenile");
            builder.AddMarkupContent(41, "<i class=\"bi bi-arrow-clockwise\"></i>");
            builder.CloseElement();

            builder.CloseElement();
        }

        private void BuildTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "table-responsive side-panel-list");
            builder.OpenElement(2, "table");
            builder.AddAttribute(3, "class", "table table-sm table-hover mb-0");
            builder.AddMarkupContent(4, "<thead class=\"table-light\"><tr><th style=\"width:28px;\"></th>\r\n                        <th>Arayan</th>\r\n                        <th>Aranan</th>\r\n                        <th>Durum</th>\r\n                        <th>Tarih</th>\r\n                        <th>Sure</th></tr></thead>");
            builder.OpenElement(5, "tbody");
            foreach (var record in filteredRecords)
            {
                // Both lookups may return null, which the null-conditional operators below
                // tolerate.
                var direction = CallDirections.GetById(record.DirectionId);
                var status = CallStatuses.GetById(record.StatusId);
                builder.OpenElement(6, "tr");

                builder.OpenElement(7, "td");
                builder.AddAttribute(8, "class", "text-center");
                builder.OpenElement(9, "i");
                // With no direction match, the generic telephone icon is used and the CSS class
                // part is empty.
                builder.AddAttribute(10, "class", "bi " + (direction?.Icon ?? "bi-telephone-fill") + " " + direction?.CssClass);
                // Any direction other than Inbound, including an unknown one, gets the outbound
                // tooltip.
                builder.AddAttribute(11, "title", direction?.SystemName == "Inbound" ? "Gelen" : "Giden");
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(12, "td");
                builder.AddAttribute(13, "class", "fw-medium small");
                builder.AddContent(14, record.CallerNumber);
                builder.CloseElement();

                builder.OpenElement(15, "td");
                builder.AddAttribute(16, "class", "small");
                builder.AddContent(17, record.CalleeNumber);
                builder.CloseElement();

                builder.OpenElement(18, "td");
                builder.OpenElement(19, "span");
                // An unknown status falls back to a grey badge with an empty label.
                builder.AddAttribute(20, "class", "badge " + (status?.CssClass ?? "bg-secondary"));
                builder.AddAttribute(21, "style", "font-size:0.65rem;");
                builder.AddContent(22, GetTurkishStatus(status?.SystemName ?? ""));
                builder.CloseElement();
                builder.CloseElement();

                builder.OpenElement(23, "td");
                builder.AddAttribute(24, "class", "text-muted");
                builder.AddAttribute(25, "style", "font-size:0.7rem;");
                // DateTime.ToLocalTime treats an Unspecified kind as UTC. The format shows day,
                // month and time but no year.
                builder.AddContent(26, record.StartedAt.ToLocalTime().ToString("dd.MM HH:mm"));
                builder.CloseElement();

                builder.OpenElement(27, "td");
                builder.AddAttribute(28, "class", "fw-medium small");
                builder.AddContent(29, FormatDuration(record.DurationSeconds));
                builder.CloseElement();

                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Blazor renders again after this task completes, which replaces the initial spinner.
        /// </summary>
        protected override async Task OnInitializedAsync() => await LoadHistory();

        private async Task LoadHistory()
        {
            // On the first call this is already true. On refresh clicks, this line and the
            // explicit StateHasChanged show the spinner before the request is awaited.
            isLoading = true;
            StateHasChanged();
            try
            {
                // A null body leaves an empty list; a failure does too, and says so.
                callRecords = await Http.GetFromJsonAsync<List<CallHistoryItem>>("api/calls/history") ?? new();
            }
            catch (Exception ex)
            {
                callRecords = new();
                // The exception message is appended to the toast text.
                Toast.ShowError($"Gecmis yuklenemedi: {ex.Message}");
            }
            finally { isLoading = false; }
        }

        /// <summary>
        /// Zero or negative gives "-". Under an hour gives mm:ss, so 75 becomes "01:15". From one
        /// hour up it adds hours, so 3725 becomes "01:02:05".
        /// </summary>
        private string FormatDuration(int seconds)
        {
            if (seconds <= 0) return "-";
            var ts = TimeSpan.FromSeconds(seconds);
            return ts.Hours > 0 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
        }

        /// <summary>
        /// The shape each element of the history endpoint's JSON array is deserialized into.
        /// GetFromJsonAsync uses web defaults, so property names match case-insensitively.
        /// </summary>
        private class CallHistoryItem
        {
            public int Id { get; set; }
            public string CallerNumber { get; set; } = "";
            public string CalleeNumber { get; set; } = "";
            public int DirectionId { get; set; }
            public int StatusId { get; set; }
            public DateTime StartedAt { get; set; }
            public int DurationSeconds { get; set; }
            public string? QueueName { get; set; }
        }
    }
}
