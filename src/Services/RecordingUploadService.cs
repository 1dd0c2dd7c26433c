using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.Services;

/// <summary>
/// Uploads finished call recordings to the targets the server names, and remembers per target what
/// went through. A recording waits until its call has a server id.
/// </summary>
public class RecordingUploadService
{
    private readonly HttpClient _http;
    private readonly ILocalRepository _repository;
    private readonly SecureStorage _storage;
    private RecordingUploadTargetsDto? _targets;

    public RecordingUploadService(HttpClient http, ILocalRepository repository, SecureStorage storage)
    {
        _http = http;
        _repository = repository;
        _storage = storage;
    }

    /// <summary>
    /// True while a recording waits for a target that is on. The server's targets are read each
    /// time; when it cannot give them the last ones read count, also after a restart, and before
    /// any was read every target counts as on.
    /// </summary>
    public async Task<bool> HasAnyPendingRequiredUploadsAsync() =>
        (await GetWaitingAsync(await GetTargetsAsync(CancellationToken.None))).Count > 0;

    /// <summary>Tries each waiting recording once per target; failures stay pending.</summary>
    public async Task UploadPendingAsync(CancellationToken cancellationToken)
    {
        if (await GetTargetsAsync(cancellationToken) is not { } targets) return;
        foreach (var record in await GetWaitingAsync(targets))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (record.BackendCallId is null) continue;

            if (targets.UploadToPlatform && !record.RecordingUploadedToPlatform
                && await TryUploadAsync($"api/calls/{record.BackendCallId}/recording", record.RecordingPath!, cancellationToken))
                await _repository.UpdateCallRecordAsync(record.Uid, r => r.RecordingUploadedToPlatform = true);

            if (targets.UploadToCustomerStorage && !record.RecordingUploadedToCustomerStorage && targets.CustomerStorageUrl is { } storageUrl
                && await TryUploadAsync(storageUrl, record.RecordingPath!, cancellationToken))
                await _repository.UpdateCallRecordAsync(record.Uid, r => r.RecordingUploadedToCustomerStorage = true);
        }
    }

    /// <summary>A recording whose file is gone cannot be sent, so it does not wait.</summary>
    private async Task<List<LocalCallRecord>> GetWaitingAsync(RecordingUploadTargetsDto? targets) =>
        (await _repository.GetRecordingsAwaitingUploadAsync(targets?.UploadToPlatform ?? true, targets?.UploadToCustomerStorage ?? true))
            .Where(r => File.Exists(r.RecordingPath)).ToList();

    /// <summary>
    /// The server's targets, kept in SecureStorage; when it cannot give them (off line or refused),
    /// the last ones read, or null before any.
    /// </summary>
    private async Task<RecordingUploadTargetsDto?> GetTargetsAsync(CancellationToken cancellationToken)
    {
        try
        {
            _targets = await _http.GetFromJsonAsync<RecordingUploadTargetsDto>("api/recordings/upload-targets", cancellationToken);
            await _storage.SetAsync("recording_upload_targets", JsonSerializer.Serialize(_targets));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            if (_targets is null && await _storage.GetAsync("recording_upload_targets") is { } saved)
                _targets = JsonSerializer.Deserialize<RecordingUploadTargetsDto>(saved);
        }
        return _targets;
    }

    private async Task<bool> TryUploadAsync(string url, string path, CancellationToken cancellationToken)
    {
        try
        {
            await using var file = File.OpenRead(path);
            using var content = new MultipartFormDataContent();
            var part = new StreamContent(file);
            part.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            content.Add(part, "file", Path.GetFileName(path));
            return (await _http.PostAsync(url, content, cancellationToken)).IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }
}
