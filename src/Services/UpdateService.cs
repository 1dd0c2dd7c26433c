using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>Finds, downloads and starts a newer installer of this app (issue 11).</summary>
public class UpdateService
{
    public event Action<AppVersionInfoDto>? UpdateAvailable;
    public event Action<int>? DownloadProgressChanged;
    public event Action? DownloadCompleted;

    public Task CheckForUpdateAsync() => Task.FromException(new NotImplementedException("issue 11"));
    public Task<string?> DownloadUpdateAsync() => throw new NotImplementedException("issue 11");
    public void LaunchInstaller(string path) => throw new NotImplementedException("issue 11");
}
