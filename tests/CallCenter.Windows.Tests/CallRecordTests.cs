/*
 * Tests how the client records calls locally, syncs them to the server, uploads their recordings
 * and reports them. Every test in the first class starts signed in as the operator with
 * permissions loaded. Calls are driven through CallSyncService's start, answer and end methods,
 * State.Offline makes the server unreachable so records stay unsynced, and
 * BackgroundSyncService.FlushOnceAsync later sends what is left. Results are checked on the
 * LocalReports and Dialer pages, in ILocalRepository and in the server's State. A second class
 * runs with the local database connection string removed.
 */
using Bunit;
using CallCenter.Shared.Enums;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;
using CallCenter.Windows.Layout;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace CallCenter.Windows.Tests;

public class CallRecordTests : AppTestBase
{
    /// <summary>
    /// These services are resolved from the test container on each access, so they are the same
    /// instances the rendered pages use.
    /// </summary>
    private CallSyncService Calls => Services.GetRequiredService<CallSyncService>();
    private BackgroundSyncService Sync => Services.GetRequiredService<BackgroundSyncService>();
    private RecordingUploadService Recordings => Services.GetRequiredService<RecordingUploadService>();
    private ILocalRepository Repository => Services.GetRequiredService<ILocalRepository>();

    /// <summary>
    /// The base setup runs first; the sign-in and permission load come after it because they depend
    /// on it.
    /// </summary>
    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        await SignInAsync("operator", "Operator1!");
        // As MainLayout does once signed in, before any page needs them off line.
        await Services.GetRequiredService<WindowsPermissionService>().LoadAsync();
    }

    /// <summary>
    /// Makes one complete answered call; a null recordingPath means no recording, and while the
    /// server is offline the returned BackendCallId is null.
    /// </summary>
    private async Task<CallStartResult> MakeCallAsync(string number, string? recordingPath = null)
    {
        var call = await Calls.StartCallAsync("1001", number);
        await Calls.AnswerCallAsync(call.Uid, call.BackendCallId);
        await Calls.EndCallAsync(call.Uid, call.BackendCallId, recordingPath);
        return call;
    }

    /// <summary>
    /// Reads the call under State.Lock; Single throws if no call or more than one has the id.
    /// </summary>
    private Server.StubCall ServerCall(int id)
    {
        lock (State.Lock) return State.Calls.Single(c => c.Id == id);
    }

    [Fact]
    public async Task Answered_call_is_reported_with_its_duration_and_synced_and_a_busy_one_as_missed()
    {
        var call = await Calls.StartCallAsync("1001", "05321112233");
        await Calls.AnswerCallAsync(call.Uid, call.BackendCallId);
        // Waits a little over one second so the recorded duration reaches a whole second: the
        // report shows 00:01 and the server gets DurationSeconds 1.
        await Task.Delay(1100);
        await Calls.EndCallAsync(call.Uid, call.BackendCallId, null);
        var busy = await Calls.StartCallAsync("1001", "05559998877");
        // The second call is never answered; MissCallAsync ends it as missed.
        await Calls.MissCallAsync(busy.Uid, busy.BackendCallId);

        var page = Render<LocalReports>();

        page.WaitForAssertion(() =>
        {
            // Rows are newest first, so the later missed call is row 0 and the answered one row 1.
            var rows = page.FindAll("tbody tr");
            Assert.Equal(2, rows.Count);
            Assert.Contains("Cevapsiz", rows[0].TextContent);
            Assert.Contains("Tamamlandi", rows[1].TextContent);
            Assert.Contains("00:01", rows[1].TextContent);
            Assert.Contains("Ayse Yilmaz", rows[1].TextContent);
            // Two cloud-check icons mean both local records are marked as synced.
            Assert.Equal(2, page.FindAll("tbody .bi-cloud-check-fill").Count);
        });
        var answered = ServerCall(call.BackendCallId!.Value);
        Assert.Equal((CallStatuses.Completed.Id, 1), (answered.StatusId, answered.DurationSeconds));
        Assert.Equal(CallStatuses.Missed.Id, ServerCall(busy.BackendCallId!.Value).StatusId);
    }

    [Fact]
    public async Task Call_made_offline_stays_unsynced_until_the_background_sync_sends_only_what_the_server_has_not_taken()
    {
        var synced = await MakeCallAsync("05321112233");
        // A note set only on the server is used below to show the sync does not resend this
        // already-synced call.
        lock (State.Lock) State.Calls.Single(c => c.Id == synced.BackendCallId).Notes = "sunucuda";
        State.Offline = true;
        var call = await MakeCallAsync("05551234567");
        // While offline the server never assigns an id, so the record stays local only.
        Assert.Null(call.BackendCallId);

        var page = Render<LocalReports>();
        // Exactly one cloud-slash icon: only the offline call is unsynced.
        page.WaitForAssertion(() => Assert.Single(page.FindAll("tbody .bi-cloud-slash-fill")));

        State.Offline = false;
        await Sync.FlushOnceAsync(CancellationToken.None);
        await Sync.FlushOnceAsync(CancellationToken.None);

        // The primary button reloads the report so it shows the sync state after the flushes.
        await page.InvokeAsync(() => page.Find("button.btn-primary").Click());
        page.WaitForAssertion(() => Assert.Equal(2, page.FindAll("tbody .bi-cloud-check-fill").Count));
        lock (State.Lock)
        {
            Assert.Equal(CallStatuses.Completed.Id, State.Calls.Single(c => c.CalleeNumber == "05551234567").StatusId);
            // The server's note survives, so the flush sent only the call the server did not have.
            Assert.Equal("sunucuda", State.Calls.Single(c => c.Id == synced.BackendCallId).Notes);
        }
        Assert.Empty(await Repository.GetUnsyncedCallRecordsAsync());
    }

    [Fact]
    public async Task Dialer_keeps_typed_notes_locally_and_Kaydet_sends_them_which_fails_loudly_offline()
    {
        var toasts = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += t => toasts.Add(t.Message);
        var page = Render<Dialer>();
        // Registration re-renders the page, so the test waits for it before typing the number.
        page.WaitForAssertion(() => Assert.Contains("SIP Kayitli", page.Markup));
        await page.InvokeAsync(() => page.Find("input.number-input").Input("05447778899"));
        await page.InvokeAsync(() => page.Find("button.call-start").Click());
        page.WaitForElement("button.call-hold");
        Server.StubCall call;
        // The server's call record is captured here and read again after each save.
        lock (State.Lock) call = State.Calls.Single(c => c.CalleeNumber == "05447778899");

        await page.InvokeAsync(() => page.Find("textarea.notes-textarea").Input("Fatura sorusu"));
        // Typing the notes updates the local unsynced record while the server's notes are still
        // null; the repository task is waited on with .Result inside the predicate.
        await WaitUntilAsync(() => Repository.GetUnsyncedCallRecordsAsync().Result.SingleOrDefault()?.Notes == "Fatura sorusu");
        Assert.Null(call.Notes);

        // ClickAsync is awaited, so the save has finished before the server's notes are checked.
        await page.InvokeAsync(() => page.Find("button.notes-save-btn").ClickAsync(new()));
        Assert.Equal("Fatura sorusu", call.Notes);
        Assert.Empty(await Repository.GetUnsyncedCallRecordsAsync());

        State.Offline = true;
        await page.InvokeAsync(() => page.Find("textarea.notes-textarea").Input("Geri aranacak"));
        await page.InvokeAsync(() => page.Find("button.notes-save-btn").ClickAsync(new()));
        // Offline, the save fails with an error toast and the local record stays unsynced.
        Assert.Contains("Not kaydedilemedi", toasts);
        Assert.Single(await Repository.GetUnsyncedCallRecordsAsync());
    }

    private string WriteRecording(string name)
    {
        // Writes a four-byte file under DataHome and returns its path for use as a recording.
        var path = Path.Combine(DataHome, name);
        File.WriteAllBytes(path, [1, 2, 3, 4]);
        return path;
    }

    [Fact]
    public async Task Recorded_call_blocks_logout_until_its_recording_reaches_the_platform()
    {
        var warnings = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += m => warnings.Add(m.Message);
        var nav = Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        // Offline, so the recording cannot be uploaded before the first logout attempt.
        State.Offline = true;
        await MakeCallAsync("05551234567", WriteRecording("kayit.enc"));
        var layout = Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.Contains("Ayse Yilmaz", layout.Markup));

        // The first logout is refused with the pending-upload warning and the app stays where it
        // is.
        await layout.InvokeAsync(() => layout.Find(".btn-logout").Click());
        layout.WaitForAssertion(() => Assert.Contains("Bekleyen ses kaydi uploadlari var. Kayitlar kaybolmasin diye cikis yapilmadi.", warnings));
        Assert.False(nav.Uri.EndsWith("/login"));

        State.Offline = false;
        // Back online, the second logout uploads the recording and then goes to /login.
        await layout.InvokeAsync(() => layout.Find(".btn-logout").Click());
        layout.WaitForAssertion(() => Assert.EndsWith("/login", nav.Uri));
        var id = Assert.Single(State.Calls, c => c.CalleeNumber == "05551234567").Id;
        // The uploaded file lands under the server's recordings folder as "<call id>-kayit.enc"
        // with the same four bytes.
        Assert.Equal([1, 2, 3, 4], File.ReadAllBytes(Path.Combine(DataHome, "stub-data", "recordings", "1", $"{id}-kayit.enc")));
    }

    [Fact]
    public async Task Pending_check_counts_only_targets_that_are_on_and_recordings_that_exist()
    {
        lock (State.Lock)
        {
            // The first target switches from the platform to customer storage.
            State.RecordingTargets[0].UploadToPlatform = false;
            State.RecordingTargets[0].UploadToCustomerStorage = true;
        }
        await MakeCallAsync("05321112233", WriteRecording("musteri.enc"));
        // This path is never written, so the recording does not exist and is not counted as
        // pending.
        await MakeCallAsync("05334445566", Path.Combine(DataHome, "silinmis.enc"));
        Assert.True(await Recordings.HasAnyPendingRequiredUploadsAsync());

        await Sync.FlushOnceAsync(CancellationToken.None);
        Assert.False(await Recordings.HasAnyPendingRequiredUploadsAsync());
        // The flush uploaded the existing recording to the customer storage folder, leaving
        // nothing pending.
        Assert.True(File.Exists(Path.Combine(DataHome, "stub-data", "storage", "demo-cagri-merkezi", "musteri.enc")));

        // With both uploads off for the first target, a new recording has nowhere it must go and
        // is not pending.
        lock (State.Lock) State.RecordingTargets[0].UploadToCustomerStorage = false;
        await MakeCallAsync("05334445566", WriteRecording("yerel.enc"));
        Assert.False(await Recordings.HasAnyPendingRequiredUploadsAsync());
    }

    [Fact]
    public void Dialer_warns_when_no_storage_target_is_on()
    {
        // With upload to the platform turned off on the first target, the Dialer is expected to
        // show the storage warning.
        lock (State.Lock) State.RecordingTargets[0].UploadToPlatform = false;

        var page = Render<Dialer>();

        page.WaitForAssertion(() => Assert.Contains("Depolama ayari yapilmamis", page.Markup));
    }

    [Fact]
    public async Task Local_report_shows_the_chosen_range_with_quick_ranges_and_paging()
    {
        var now = DateTime.UtcNow;
        // Twenty-five calls fall within the last 25 minutes and one lies 20 days back, outside the
        // default range.
        for (var i = 0; i < 25; i++)
            await Repository.AddCallRecordAsync(new LocalCallRecord { Uid = Guid.NewGuid(), StartedAt = now.AddMinutes(-i), Status = "Completed" });
        await Repository.AddCallRecordAsync(new LocalCallRecord { Uid = Guid.NewGuid(), StartedAt = now.AddDays(-20), Status = "Missed" });

        var page = Render<LocalReports>();
        // The default range shows only the 25 recent calls.
        page.WaitForAssertion(() => Assert.Equal(25, page.FindAll("tbody tr").Count));

        // The third quick-range button widens the range enough to count all 26 calls in the total.
        await page.InvokeAsync(() => page.FindAll(".btn-group button")[2].Click());
        page.WaitForAssertion(() => Assert.Contains("26", page.Find(".fs-3").TextContent));
        // With 26 calls and 25 rows per page, the next page holds a single row: the old missed
        // call.
        await page.InvokeAsync(() => page.Find(".card-footer button:last-child").Click());
        page.WaitForAssertion(() => Assert.Contains("Cevapsiz", Assert.Single(page.FindAll("tbody tr")).TextContent));

        // The first quick range drops the old call again, leaving 25.
        await page.InvokeAsync(() => page.FindAll(".btn-group button")[0].Click());
        page.WaitForAssertion(() => Assert.Contains("25", page.Find(".fs-3").TextContent));

        // A page that cannot be read says so, and the shown page stays.
        var errors = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += t => errors.Add(t.Message);
        await using (var db = new SqliteConnection($"Data Source={Path.Combine(DataHome, "local.db")}"))
        {
            await db.OpenAsync();
            // Renaming the table in local.db makes the next report read fail.
            await new SqliteCommand("ALTER TABLE CallRecords RENAME TO Gone", db).ExecuteNonQueryAsync();
        }
        await page.InvokeAsync(() => page.Find(".card-footer button:last-child").ClickAsync(new()));
        Assert.Contains(errors, e => e.StartsWith("Rapor yukleme hatasi"));
        Assert.Equal(25, page.FindAll("tbody tr").Count);
        // The error leaves the 25 rows shown and the previous-page button disabled, so the page
        // number did not advance.
        Assert.True(page.Find(".card-footer button:first-child").HasAttribute("disabled"));
    }

    [Fact]
    public async Task Report_range_includes_both_end_days_whole_and_nothing_outside()
    {
        // The range runs from midnight on its first day to the last second of its last day, in
        // local time.
        var from = new DateTime(2026, 3, 10, 0, 0, 0, DateTimeKind.Local);
        var toEnd = new DateTime(2026, 3, 12, 23, 59, 59, DateTimeKind.Local);
        // One record sits one second before the range, one on each edge and one a second after;
        // each is stored in UTC.
        foreach (var startedAt in new[] { from.AddSeconds(-1), from, toEnd, toEnd.AddSeconds(1) })
            await Repository.AddCallRecordAsync(new LocalCallRecord { Uid = Guid.NewGuid(), StartedAt = startedAt.ToUniversalTime() });

        var reports = Services.GetRequiredService<LocalReportService>();

        // Only the two edge records count.
        Assert.Equal(2, (await reports.GetCallStatsAsync(from, toEnd)).TotalCalls);
        // Records come back newest first, so toEnd comes before from.
        Assert.Equal([toEnd, from], (await reports.GetCallRecordsAsync(from, toEnd, 1, 25)).Select(r => r.StartedAt.ToLocalTime()));
    }
}

public class LocalReportsWithoutDatabaseTests : AppTestBase
{
    /// <summary>
    /// Setting the LocalDb connection string to null runs these tests with no local database
    /// configured.
    /// </summary>
    protected override Dictionary<string, string?> Settings => new() { ["ConnectionStrings:LocalDb"] = null };

    [Fact]
    public async Task Page_warns_without_a_local_database_and_sends_users_without_the_module_away()
    {
        await SignInAsync("operator", "Operator1!");
        var page = Render<LocalReports>();
        page.WaitForAssertion(() => Assert.Contains("Lokal veritabani yapilandirilmamis", page.Markup));

        // Removed under the lock before this user signs in, so the permissions loaded at sign-in
        // lack the module and the page sends the user to /dashboard.
        lock (State.Lock) State.Users.Single(u => u.UserName == "lider").ModuleIds.Remove((int)AppModule.LocalReports);
        await SignInAsync("lider", "Lider123!");
        Render<LocalReports>();
        var nav = Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
        await WaitUntilAsync(() => nav.Uri.EndsWith("/dashboard"));
    }
}
