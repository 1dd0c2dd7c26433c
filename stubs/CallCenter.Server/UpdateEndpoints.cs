// Stand-in back end: the latest version of the agent app and its installer. The installer is a
// small shell script that only writes a marker file beside itself, so a try can see it ran.
using System.Text;
using CallCenter.Shared.DTOs;

namespace CallCenter.Server;

public partial class StubState
{
    /// <summary>The latest app version (seed key appVersion); DownloadUrl is computed per request.</summary>
    public AppVersionInfoDto AppVersion { get; set; } = new();
}

public static class UpdateEndpoints
{
    public static void MapUpdateEndpoints(this WebApplication app)
    {
        app.MapGet("/api/updates/latest", (StubState state) =>
        {
            lock (state.Lock)
                return Results.Ok(new AppVersionInfoDto
                {
                    LatestVersion = state.AppVersion.LatestVersion,
                    ReleaseNotes = state.AppVersion.ReleaseNotes,
                    IsMandatory = state.AppVersion.IsMandatory,
                    DownloadUrl = "api/updates/download/" + InstallerName(state.AppVersion.LatestVersion)
                });
        });

        app.MapGet("/api/updates/download/{fileName}", (string fileName, StubState state) =>
        {
            string version;
            lock (state.Lock) version = state.AppVersion.LatestVersion;
            if (fileName != InstallerName(version)) return Results.NotFound();

            var script = $"#!/bin/sh\n# Stand-in installer of version {version}\necho \"{version}\" > \"$0.installed\"\n";
            return Results.Bytes(Encoding.UTF8.GetBytes(script), "text/x-shellscript");
        });

        // Control route for tries: sets the version the server offers.
        app.MapPost("/stub/app-version", (AppVersionInfoDto version, StubState state) =>
        {
            lock (state.Lock) state.AppVersion = version;
            return Results.Ok();
        });
    }

    private static string InstallerName(string version) => $"CallCenter-Setup-{version}.sh";
}
