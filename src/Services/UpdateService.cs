using System.Diagnostics;
using System.Net.Http.Json;
using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>Finds, downloads and starts a newer installer of this app.</summary>
public class UpdateService
{
    private readonly HttpClient _http;
    private readonly IHostApplicationLifetime _lifetime;
    private AppVersionInfoDto? _latest;

    public UpdateService(HttpClient http, IHostApplicationLifetime lifetime)
    {
        _http = http;
        _lifetime = lifetime;
    }

    public event Action<AppVersionInfoDto>? UpdateAvailable;
    public event Action<int>? DownloadProgressChanged;
    public event Action? DownloadCompleted;

    /// <summary>
    /// Raises UpdateAvailable when the server's version, compared as a System.Version, is above the
    /// running assembly's; an unparsable version is never newer.
    /// </summary>
    public async Task CheckForUpdateAsync()
    {
        var info = await _http.GetFromJsonAsync<AppVersionInfoDto>("api/updates/latest");
        if (info is null || !Version.TryParse(info.LatestVersion, out var latest)
            || latest <= typeof(UpdateService).Assembly.GetName().Version)
            return;

        _latest = info;
        UpdateAvailable?.Invoke(info);
    }

    /// <summary>
    /// Downloads the installer of the found version into the temp folder, named as the last
    /// segment of its URL. DownloadCompleted is raised on every outcome before the path (or null
    /// on failure) is returned.
    /// </summary>
    public async Task<string?> DownloadUpdateAsync()
    {
        try
        {
            if (_latest?.DownloadUrl is null) return null;
            var url = new Uri(_http.BaseAddress!, _latest.DownloadUrl);
            var path = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.AbsolutePath));

            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);

            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0)
                    DownloadProgressChanged?.Invoke((int)(received * 100 / total));
            }
            return path;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            return null;
        }
        finally
        {
            DownloadCompleted?.Invoke();
        }
    }

    /// <summary>Starts the installer as its own process (made executable first off Windows) and closes the app.</summary>
    public void LaunchInstaller(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);

        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
        _lifetime.StopApplication();
    }
}
