namespace CallCenter.Windows.Services;

/// <summary>Uploads finished call recordings to the targets the server names (issue 6).</summary>
public class RecordingUploadService
{
    /// <summary>No recording is kept before issue 6, so none waits for an upload.</summary>
    public Task<bool> HasAnyPendingRequiredUploadsAsync() => Task.FromResult(false);
}
