using System.Net.Http.Json;
using CallCenter.Shared.DTOs;
using CallCenter.Shared.Enums;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.Services;

/// <summary>
/// Keeps each call locally and on the server. Every change is written locally first and marks the
/// record unsynced; the record is then sent whole (create when it has no server id, then answer,
/// miss or end, and notes), which the server takes again without harm, and marked synced once all
/// of it went through. One lock runs the changes and the background sends one at a time.
/// </summary>
public class CallSyncService
{
    private readonly HttpClient _http;
    private readonly ILocalRepository _repository;
    private readonly WindowsAuthService _auth;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public CallSyncService(HttpClient http, ILocalRepository repository, WindowsAuthService auth)
    {
        _http = http;
        _repository = repository;
        _auth = auth;
    }

    /// <summary>BackendCallId stays null while the server cannot be reached.</summary>
    public async Task<CallStartResult> StartCallAsync(string gatewayName, string destination)
    {
        var record = new LocalCallRecord
        {
            Uid = Guid.NewGuid(),
            StartedAt = DateTime.UtcNow,
            Direction = CallDirections.Outbound.SystemName,
            CallerNumber = gatewayName,
            CalleeNumber = destination,
            Status = CallStatuses.Ringing.SystemName,
            AgentName = await _auth.GetFullNameAsync()
        };
        await _repository.AddCallRecordAsync(record);
        record = await ChangeAsync(record.Uid, null, _ => { });
        return new CallStartResult(record.Uid, record.BackendCallId);
    }

    public Task AnswerCallAsync(Guid uid, int? callId) => ChangeAsync(uid, callId, record =>
    {
        record.AnsweredAt = DateTime.UtcNow;
        record.Status = CallStatuses.InProgress.SystemName;
    });

    /// <summary>Duration runs from answer to end; a call that was never answered ends as failed.</summary>
    public Task EndCallAsync(Guid uid, int? callId, string? recordingPath) => ChangeAsync(uid, callId, record =>
    {
        var endedAt = DateTime.UtcNow;
        record.EndedAt = endedAt;
        record.Status = (record.AnsweredAt is null ? CallStatuses.Failed : CallStatuses.Completed).SystemName;
        record.DurationSeconds = record.AnsweredAt is { } answeredAt ? (int)(endedAt - answeredAt).TotalSeconds : 0;
        record.RecordingPath = recordingPath;
    });

    public Task MissCallAsync(Guid uid, int? callId) => ChangeAsync(uid, callId, record =>
    {
        record.EndedAt = DateTime.UtcNow;
        record.Status = CallStatuses.Missed.SystemName;
        record.DurationSeconds = 0;
    });

    /// <summary>Keeps the note locally only; the background sync or SaveNotesToServerAsync sends it.</summary>
    public async Task SaveNotesLocalAsync(Guid uid, string notes)
    {
        await _lock.WaitAsync();
        try
        {
            await _repository.UpdateCallRecordAsync(uid, record =>
            {
                if (record.Notes == notes) return;
                record.Notes = notes;
                record.IsSyncedToBackend = false;
            });
        }
        finally { _lock.Release(); }
    }

    /// <summary>Throws when the server does not take the note; it stays unsynced for the background sync.</summary>
    public Task SaveNotesToServerAsync(Guid uid, int? callId, string notes) =>
        ChangeAsync(uid, callId, record => record.Notes = notes, throwWhenRefused: true);

    /// <summary>Sends each unsynced record once; what the server does not take stays unsynced.</summary>
    public async Task SendUnsyncedAsync(CancellationToken cancellationToken)
    {
        await _lock.WaitAsync(cancellationToken);
        try
        {
            foreach (var record in await _repository.GetUnsyncedCallRecordsAsync())
            {
                cancellationToken.ThrowIfCancellationRequested();
                await TrySendAsync(record, cancellationToken);
            }
        }
        finally { _lock.Release(); }
    }

    private async Task<LocalCallRecord> ChangeAsync(Guid uid, int? callId, Action<LocalCallRecord> change, bool throwWhenRefused = false)
    {
        await _lock.WaitAsync();
        try
        {
            var record = await _repository.UpdateCallRecordAsync(uid, record =>
            {
                record.BackendCallId ??= callId;
                change(record);
                record.IsSyncedToBackend = false;
            });
            if (throwWhenRefused)
                await SendAsync(record, CancellationToken.None);
            else
                await TrySendAsync(record, CancellationToken.None);
            return record;
        }
        finally { _lock.Release(); }
    }

    private async Task TrySendAsync(LocalCallRecord record, CancellationToken cancellationToken)
    {
        try
        {
            await SendAsync(record, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
        }
    }

    private async Task SendAsync(LocalCallRecord record, CancellationToken cancellationToken)
    {
        if (record.BackendCallId is null)
        {
            var created = await _http.PostAsJsonAsync("api/calls", new CallCreateRequest
            {
                CallerNumber = record.CallerNumber,
                CalleeNumber = record.CalleeNumber ?? string.Empty,
                StartedAt = record.StartedAt
            }, cancellationToken);
            created.EnsureSuccessStatusCode();
            var id = await created.Content.ReadFromJsonAsync<int>(cancellationToken);
            // Kept at once, so a later failure never creates the call a second time.
            await _repository.UpdateCallRecordAsync(record.Uid, r => r.BackendCallId = id);
            record.BackendCallId = id;
        }

        var url = $"api/calls/{record.BackendCallId}";
        if (record.AnsweredAt is { } answeredAt)
            await PostAsync(url + "/answer", answeredAt, cancellationToken);
        if (record.EndedAt is { } endedAt)
            await PostAsync(url + (record.Status == CallStatuses.Missed.SystemName ? "/miss" : "/end"), endedAt, cancellationToken);
        if (record.Notes is not null)
            (await _http.PutAsJsonAsync(url + "/notes", new CallNotesRequest { Notes = record.Notes }, cancellationToken)).EnsureSuccessStatusCode();

        await _repository.UpdateCallRecordAsync(record.Uid, r => r.IsSyncedToBackend = true);
        record.IsSyncedToBackend = true;
    }

    private async Task PostAsync(string url, DateTime at, CancellationToken cancellationToken) =>
        (await _http.PostAsJsonAsync(url, new CallEventRequest { At = at }, cancellationToken)).EnsureSuccessStatusCode();
}
