/*
 * Drives the Windows client's sign-in, password change, logout and session-expiry flows against a
 * running test server, rendering Blazor pages with bUnit. Each test signs in through SignInAsync
 * or the Login form, then reads NavigationManager.Uri to see where the app sent the user.
 * Server-side effects such as revoked tokens, changed passwords and removed modules are made or
 * checked directly on the shared State, under State.Lock where a collection is touched. Toast
 * warnings are caught by subscribing to ToastService.OnShow before the component that raises them
 * renders.
 */
using Bunit;
using CallCenter.Server;
using CallCenter.Windows.Layout;
using CallCenter.Windows.Pages;
using CallCenter.Windows.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace CallCenter.Windows.Tests;

public class AuthTests : AppTestBase
{
    /// <summary>
    /// Resolved from the test container on each access; it is the same NavigationManager the
    /// rendered components use, so its Uri shows where they navigated.
    /// </summary>
    private NavigationManager Nav => Services.GetRequiredService<NavigationManager>();

    /// <summary>Fills and submits inside the renderer, so a re-render from a finished load cannot come in between.</summary>
    private static void Submit<T>(IRenderedComponent<T> page, params (string Id, string Value)[] fields) where T : IComponent =>
        page.InvokeAsync(() =>
        {
            // Fields are changed in the order given; each id is matched as a CSS id, so a field
            // missing from the page makes Find throw.
            foreach (var (id, value) in fields) page.Find("#" + id).Change(value);
            page.Find("form").Submit();
        }).GetAwaiter().GetResult();

    [Fact]
    public async Task Login_page_warns_while_the_server_is_down_and_retry_clears_it()
    {
        // With the server stopped before the first render, the Login page's connection check fails
        // and shows the warning alert.
        await Server.StopAsync();
        var page = Render<Login>();
        // WaitForAssertion retries on each re-render because the connection check finishes
        // asynchronously.
        page.WaitForAssertion(() => Assert.Contains("Sunucuya baglan", page.Find(".alert-warning").TextContent));

        // A new host listens on the same API URL, with the trailing slash removed for --urls, and
        // reuses the same stub-data folder under DataHome; await using disposes it when the test
        // ends.
        await using var restarted = StubServerHost.Create(["--urls", ApiUrl.TrimEnd('/'), "--Sip:Port", "0",
            "--Sip:TlsPort", "0", "--Sip:WssPort", "0", "--Stub:DataFolder", Path.Combine(DataHome, "stub-data")]);
        await restarted.StartAsync();
        // The retry button inside the warning makes the page check again, and this time the check
        // reaches the restarted host.
        await page.InvokeAsync(() => page.Find(".alert-warning button").Click());
        page.WaitForAssertion(() => Assert.Empty(page.FindAll(".alert-warning")));
        await restarted.StopAsync();
    }

    [Fact]
    public async Task Login_signs_in_refuses_a_wrong_password_and_empty_fields_and_the_dialer_sends_a_user_without_it_on()
    {
        var page = Render<Login>();
        Submit(page, ("username", ""), ("password", ""));
        page.WaitForAssertion(() => Assert.Contains("zorunludur", page.Find(".alert-danger").TextContent));

        Submit(page, ("username", "operator"), ("password", "yanlis"));
        page.WaitForAssertion(() => Assert.Contains("hatali", page.Find(".alert-danger").TextContent));

        Submit(page, ("username", "operator"), ("password", "Operator1!"));
        page.WaitForAssertion(() => Assert.EndsWith("/dashboard", Nav.Uri));

        // "/dashboard" is the Dialer's own route; without the dialer module it sends on to the Dashboard page.
        lock (State.Lock) State.Users.Single(u => u.UserName == "operator").ModuleIds.Remove(2);
        Render<Dialer>();
        // Leaving the page does not re-render the Dialer, so the URI is polled with WaitUntilAsync
        // instead of WaitForAssertion.
        await WaitUntilAsync(() => Nav.Uri.EndsWith("/dashboard-old"));
    }

    [Fact]
    public async Task Must_change_password_user_is_sent_to_change_it_and_the_server_checks_the_new_one()
    {
        // Sign-in stores the must_change_pw flag checked below, and MainLayout sends the user to
        // /change-password because of it.
        await SignInAsync("yeni", "Gecici1!");
        var layout = Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.EndsWith("/change-password", Nav.Uri));

        var page = Render<ChangePassword>();
        // A short password that matches its confirmation is refused with the minimum-length
        // message.
        Submit(page, ("currentPassword", "Gecici1!"), ("newPassword", "zayif"), ("confirmPassword", "zayif"));
        page.WaitForAssertion(() => Assert.Contains("en az 8 karakter", page.Find(".alert-danger").TextContent));

        // The current-password field keeps its value from the first submit, so only the two new
        // fields are changed.
        Submit(page, ("newPassword", "Yeni-Sifre9"), ("confirmPassword", "Yeni-Sifre9"));
        page.WaitForAssertion(() => Assert.EndsWith("/dashboard", Nav.Uri), TimeSpan.FromSeconds(5));
        // The flag is stored as the string "false", and the server's user record now holds the new
        // password.
        Assert.Equal("false", await Services.GetRequiredService<SecureStorage>().GetAsync("must_change_pw"));
        Assert.Equal("Yeni-Sifre9", State.Users.Single(u => u.UserName == "yeni").Password);
    }

    [Fact]
    public async Task Logout_revokes_the_token_on_the_server_and_returns_to_login()
    {
        await SignInAsync("operator", "Operator1!");
        // Read before logout so the token can be checked on the server and locally afterwards.
        var token = await Services.GetRequiredService<WindowsAuthService>().GetTokenAsync();
        var layout = Render<MainLayout>();

        await layout.InvokeAsync(() => layout.Find(".btn-logout").Click());

        layout.WaitForAssertion(() => Assert.EndsWith("/login", Nav.Uri));
        // A null user for the old token shows the server revoked it; the next assert shows the
        // local copy was cleared too.
        Assert.Null(State.UserForToken(token));
        Assert.Null(await Services.GetRequiredService<WindowsAuthService>().GetTokenAsync());
    }

    [Fact]
    public void Authorized_page_while_signed_out_goes_to_login()
    {
        // Navigating before the render makes /dialer the route BlazorApp starts on.
        Nav.NavigateTo("/dialer");
        Render<BlazorApp>();
        // Asserted right after Render with no wait, so the redirect to /login has to happen during
        // the first render.
        Assert.EndsWith("/login", Nav.Uri);
    }

    [Fact]
    public async Task A_401_from_the_server_ends_the_session_with_a_warning()
    {
        await SignInAsync("operator", "Operator1!");
        var warnings = new List<string>();
        // Subscribed before the layout renders so no warning is missed; only Warning toasts are
        // kept.
        Services.GetRequiredService<ToastService>().OnShow += m => { if (m.Type == ToastType.Warning) warnings.Add(m.Message); };
        var layout = Render<MainLayout>();
        layout.WaitForAssertion(() => Assert.Contains("Ayse Yilmaz", layout.Markup));

        State.RevokeTokensOf(1);
        // The revoked token makes the session check return false; the app then leaves for /login
        // with a session warning and drops its token.
        Assert.False(await Services.GetRequiredService<WindowsAuthService>().IsCurrentSessionActiveAsync());

        await WaitUntilAsync(() => Nav.Uri.EndsWith("/login"));
        Assert.Contains(warnings, w => w.Contains("Oturum"));
        Assert.Null(await Services.GetRequiredService<WindowsAuthService>().GetTokenAsync());
    }

    [Fact]
    public async Task A_stored_session_the_server_refuses_ends_at_start_with_a_warning()
    {
        // The update check asks without a token here, so only the layout's first call (the
        // permissions, made before it listens) meets the refused token.
        Services.AddSingleton(sp => new UpdateService(new HttpClient { BaseAddress = new Uri(ApiUrl) },
            sp.GetRequiredService<IHostApplicationLifetime>()));
        await SignInAsync("operator", "Operator1!");
        // Revoked before the layout first renders, so the stored token is already refused at
        // start.
        State.RevokeTokensOf(1);
        var warnings = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += m => { if (m.Type == ToastType.Warning) warnings.Add(m.Message); };

        Render<MainLayout>();

        await WaitUntilAsync(() => Nav.Uri.EndsWith("/login"));
        Assert.Contains("Oturumunuz sonlandirildi. Lutfen tekrar giris yapin.", warnings);
        Assert.Null(await Services.GetRequiredService<WindowsAuthService>().GetTokenAsync());
    }

    [Fact]
    public async Task After_a_restart_a_recording_that_reached_its_only_target_lets_a_refused_session_end()
    {
        // The app before the restart: the company's only target is the platform, and the call's recording reaches it.
        var configuration = Services.GetRequiredService<IConfiguration>();
        // A second provider built from the same IConfiguration plays the app before the restart
        // and is disposed before this test's container renders anything.
        await using (var before = new ServiceCollection().AddLogging().AddSingleton(configuration)
            .AddCallCenterServices(configuration).BuildServiceProvider())
        {
            Assert.True((await before.GetRequiredService<WindowsAuthService>()
                .LoginAsync(new Shared.DTOs.LoginRequest { UserName = "operator", Password = "Operator1!" })).Success);
            var calls = before.GetRequiredService<CallSyncService>();
            // The call is started, answered and ended with a recording path so its upload is
            // queued.
            var call = await calls.StartCallAsync("1001", "05321112233");
            await calls.AnswerCallAsync(call.Uid, call.BackendCallId);
            var recording = Path.Combine(DataHome, "kayit.enc");
            File.WriteAllBytes(recording, [1, 2, 3, 4]);
            await calls.EndCallAsync(call.Uid, call.BackendCallId, recording);
            // The upload sends the recording to the only target, leaving nothing pending.
            await before.GetRequiredService<RecordingUploadService>().UploadPendingAsync(CancellationToken.None);
        }
        // The restarted stand-in forgets its tokens; this context is the restarted app.
        State.RevokeTokensOf(1);
        var warnings = new List<string>();
        Services.GetRequiredService<ToastService>().OnShow += m => { if (m.Type == ToastType.Warning) warnings.Add(m.Message); };

        Render<MainLayout>();

        await WaitUntilAsync(() => Nav.Uri.EndsWith("/login"));
        // Comparing against a one-item list checks that the session warning is the only warning
        // shown, with no pending-upload warning from the recording.
        Assert.Equal(["Oturumunuz sonlandirildi. Lutfen tekrar giris yapin."], warnings);
    }
}
