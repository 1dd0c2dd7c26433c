namespace CallCenter.Windows.Services;

/// <summary>Keeps each call locally and on the server (issue 6).</summary>
public class CallSyncService
{
    public Task<CallStartResult> StartCallAsync(string gatewayName, string destination) => throw new NotImplementedException("issue 6");
    public Task AnswerCallAsync(Guid uid, int? callId) => throw new NotImplementedException("issue 6");
    public Task EndCallAsync(Guid uid, int? callId, string? recordingPath) => throw new NotImplementedException("issue 6");
    public Task MissCallAsync(Guid uid, int? callId) => throw new NotImplementedException("issue 6");
    public Task SaveNotesLocalAsync(Guid uid, string notes) => throw new NotImplementedException("issue 6");
    public Task SaveNotesToServerAsync(Guid uid, int? callId, string notes) => throw new NotImplementedException("issue 6");
}
