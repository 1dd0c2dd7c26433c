/*
 * Shows call history to authenticated users. The call records are fetched from the API once, when
 * the page initializes. The filteredRecords property then applies the search text and the
 * direction and status filters to that cached list each time it is read, newest first. If loading
 * fails, the list is left empty and the loading flag is still cleared.
 */
using System.Net.Http.Json;
using CallCenter.Shared.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;

namespace CallCenter.Windows.Pages.Calls;

[Authorize]
[Route("/calls/history")]
public partial class History
{
    [Inject] private HttpClient Http { get; set; } = null!;

    private bool isLoading = true;
    private List<CallHistoryItem> callRecords = new();
    private string searchTerm = "";
    /// <summary>
    /// Zero means no filter. Any other value must equal the record's DirectionId, and filterStatus
    /// works the same way.
    /// </summary>
    private int filterDirection;
    private int filterStatus;

    private static readonly Dictionary<string, string> StatusNames = new()
    {
        { "Completed", "Tamamlandi" },
        { "Missed", "Cevapsiz" },
        { "Failed", "Basarisiz" },
        { "Transferred", "Transfer" },
    };

    /// <summary>
    /// This is recomputed on every read, so each access re-runs the query over callRecords.
    /// </summary>
    private List<CallHistoryItem> filteredRecords => callRecords
        .Where(r => string.IsNullOrEmpty(searchTerm) ||
            r.CallerNumber.Contains(searchTerm, StringComparison.OrdinalIgnoreCase) ||
            r.CalleeNumber.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
        .Where(r => filterDirection == 0 || r.DirectionId == filterDirection)
        .Where(r => filterStatus == 0 || r.StatusId == filterStatus)
        .OrderByDescending(r => r.StartedAt)
        .ToList();

    protected override async Task OnInitializedAsync()
    {
        await LoadHistory();
    }

    private async Task LoadHistory()
    {
        isLoading = true;
        try
        {
            // A null JSON body becomes an empty list.
            callRecords = await Http.GetFromJsonAsync<List<CallHistoryItem>>("api/calls/history") ?? [];
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[History] Veri yuklenemedi: {ex.Message}");
            callRecords = [];
        }
        finally
        {
            isLoading = false;
        }
    }

    private string FormatDuration(int seconds)
    {
        // Zero or negative durations show "-".
        if (seconds <= 0) return "-";
        var ts = TimeSpan.FromSeconds(seconds);
        // For example, 3725 seconds gives 01:02:05, and 125 seconds gives 02:05.
        return ts.Hours > 0 ? ts.ToString(@"hh\:mm\:ss") : ts.ToString(@"mm\:ss");
    }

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
