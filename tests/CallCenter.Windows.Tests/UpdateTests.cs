/*
 * Tests the update banner in MainLayout and UpdateService against the version offer held in
 * State.AppVersion. TMPDIR points at the test's DataHome, so the downloaded installer lands where
 * the test can check it; the old value is put back on dispose. Basing the class on SipTestBase
 * lets a test place a call and check that installing is refused while the call is in progress.
 */
using Bunit;
using CallCenter.Windows.Layout;
using CallCenter.Windows.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CallCenter.Windows.Tests;

public class UpdateTests : SipTestBase
{
    /// <summary>
    /// Read when the class is constructed, before InitializeAsync changes it, so the original value
    /// can be put back.
    /// </summary>
    private readonly string? _tempFolder = Environment.GetEnvironmentVariable("TMPDIR");

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        // The installer is downloaded to the temp folder: this test's own one.
        Environment.SetEnvironmentVariable("TMPDIR", DataHome);
    }

    protected override ValueTask DisposeAsyncCore()
    {
        // Passing null here removes the variable when it was unset before.
        Environment.SetEnvironmentVariable("TMPDIR", _tempFolder);
        return base.DisposeAsyncCore();
    }

    private async Task<IRenderedComponent<MainLayout>> RenderWithOfferAsync(string version, bool mandatory = false)
    {
        // The offer is set before sign-in, so it is ready when the version is checked.
        State.AppVersion = new() { LatestVersion = version, ReleaseNotes = "Hata duzeltmeleri", IsMandatory = mandatory };
        await SignInAsync("operator", "Operator1!");
        return Render<MainLayout>();
    }

    [Fact]
    public async Task Banner_shows_a_newer_version_and_its_notes_after_sign_in()
    {
        var layout = await RenderWithOfferAsync("99.1");

        layout.WaitForAssertion(() => Assert.Contains("v99.1", layout.Find(".update-banner").TextContent));
        Assert.Contains("Hata duzeltmeleri", layout.Find(".update-banner").TextContent);
    }

    [Fact]
    public async Task Guncelle_downloads_with_progress_and_Kur_runs_the_installer_and_closes_the_app()
    {
        var layout = await RenderWithOfferAsync("99.2");
        // The installer is named after the offered version and sits under DataHome because of the
        // TMPDIR change.
        var installer = Path.Combine(DataHome, "CallCenter-Setup-99.2.sh");
        var progress = new List<int>();
        Services.GetRequiredService<UpdateService>().DownloadProgressChanged += progress.Add;

        await layout.WaitForElement(".update-banner .btn-primary").ClickAsync(new());
        // Clicking the button completes the download before returning, so the last progress report
        // is 100.
        Assert.Equal(100, progress.Last());
        await layout.InvokeAsync(() => layout.Find(".update-banner .btn-success").ClickAsync(new()));

        Assert.True(Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
        // The test waits for the ".installed" file beside the installer, which it takes as the
        // sign that the installer ran.
        await WaitUntilAsync(() => File.Exists(installer + ".installed"));
    }

    [Fact]
    public async Task Kur_is_refused_while_a_call_is_in_progress()
    {
        State.AppVersion = new() { LatestVersion = "99.4" };
        await RegisterAsync();
        var layout = Render<MainLayout>();
        Assert.True(await Sip.MakeCallAsync("05321112233"));

        layout.WaitForElement(".update-banner .btn-primary");
        await layout.InvokeAsync(() => layout.Find(".update-banner .btn-primary").ClickAsync(new()));
        // With a call still active, the install step refuses to exit and the application keeps
        // running.
        await layout.InvokeAsync(() => layout.Find(".update-banner .btn-success").ClickAsync(new()));

        layout.WaitForAssertion(() => Assert.Contains("Aktif gorusme veya ses kaydi tamamlanmadan cikis yapilamaz.", layout.Markup));
        Assert.False(Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
    }

    [Fact]
    public async Task An_optional_update_can_be_dismissed_and_a_mandatory_one_cannot()
    {
        var layout = await RenderWithOfferAsync("99.3");
        await layout.WaitForElement(".update-banner .btn-close").ClickAsync(new());
        Assert.Empty(layout.FindAll(".update-banner"));

        // The same offer object is changed in place, and a fresh layout shows it without a close
        // button.
        State.AppVersion.IsMandatory = true;
        var mandatory = Render<MainLayout>();
        mandatory.WaitForElement(".update-banner");
        Assert.Empty(mandatory.FindAll(".update-banner .btn-close"));
    }

    [Fact]
    public async Task Only_a_version_above_the_running_one_is_offered()
    {
        await SignInAsync("operator", "Operator1!");
        var updates = Services.GetRequiredService<UpdateService>();
        var offered = new List<string>();
        updates.UpdateAvailable += info => offered.Add(info.LatestVersion);
        var running = typeof(UpdateService).Assembly.GetName().Version!;
        // Raising the revision by 10 gives a version just above the running one.
        var newer = $"{running.Major}.{running.Minor}.{running.Build}.{running.Revision + 10}";

        // Of the four candidates, only the raised revision is above the running version.
        // ToString(3) drops the revision, so it is never above. Major-1 stays below despite a
        // larger minor, and "v2-beta" is not offered.
        foreach (var version in new[] { running.ToString(3), newer, $"{running.Major - 1}.{running.Minor + 10}", "v2-beta" })
        {
            State.AppVersion = new() { LatestVersion = version };
            await updates.CheckForUpdateAsync();
        }

        Assert.Equal([newer], offered);
    }
}
