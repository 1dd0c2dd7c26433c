using System.Net.Http.Json;
using Bunit;
using Microsoft.AspNetCore.Authorization;
using CallCenter.Server;
using CallCenter.Windows.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;
using Microsoft.Extensions.Logging.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CallCenter.Windows.Tests;

/// <summary>
/// Each test gets a fresh stand-in server on a loopback port, its own local app data folder, and
/// the app's own service registration pointed at that server.
/// </summary>
public abstract class AppTestBase : BunitContext, IAsyncLifetime
{
    protected WebApplication Server { get; private set; } = null!;
    protected StubState State => Server.Services.GetRequiredService<StubState>();
    protected string ApiUrl { get; private set; } = "";
    protected string DataHome { get; } = Directory.CreateTempSubdirectory("callcenter-test-").FullName;

    /// <summary>Extra settings a test class needs, on top of the API address.</summary>
    protected virtual Dictionary<string, string?> Settings => new();

    public virtual async Task InitializeAsync()
    {
        // LocalApplicationData follows XDG_DATA_HOME here, so storage and databases stay per test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Server = StubServerHost.Create(["--urls", "http://127.0.0.1:0", "--Sip:Port", "0", "--Sip:TlsPort", "0", "--Sip:WssPort", "0",
            "--Stub:DataFolder", Path.Combine(DataHome, "stub-data")]);
        await Server.StartAsync();
        ApiUrl = Server.Urls.First() + "/";

        var settings = new Dictionary<string, string?>
        {
            ["Api:BaseUrl"] = ApiUrl,
            ["Encryption:Key"] = "test-encryption-key",
            ["ConnectionStrings:LocalDb"] = $"Data Source={Path.Combine(DataHome, "local.db")}"
        };
        foreach (var (key, value) in Settings) settings[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();

        Services.AddSingleton<IConfiguration>(configuration);
        Services.AddCallCenterServices(configuration);
        // The app's host provides this; UpdateService closes the app through it.
        Services.AddSingleton<IHostApplicationLifetime>(new ApplicationLifetime(NullLogger<ApplicationLifetime>.Instance));
        // bUnit puts a placeholder in front of the real authorization service; the app's own rules run here.
        Services.AddSingleton<IAuthorizationService, DefaultAuthorizationService>();
        JSInterop.Mode = JSRuntimeMode.Loose;
        // The machine is shared: a first database or HTTP round trip can take seconds.
        DefaultWaitTimeout = TimeSpan.FromSeconds(10);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await DisposeAsync();
        // Connections still open (a hub client, a SIP call) are cut rather than waited for.
        using var stopping = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        await Server.StopAsync(stopping.Token);
        await Server.DisposeAsync();
        try { Directory.Delete(DataHome, recursive: true); } catch (IOException) { }
    }

    /// <summary>Polls until the condition holds (as long as bUnit's waits), for effects that reach no render of the component under test.</summary>
    protected async Task WaitUntilAsync(Func<bool> condition)
    {
        var deadline = DateTime.UtcNow + DefaultWaitTimeout;
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "condition not met in time");
            await Task.Delay(25);
        }
    }

    /// <summary>Connects the app's hub and waits until the stand-in lists the connection, which it does only after the handshake.</summary>
    protected async Task ConnectHubAsync()
    {
        await Services.GetRequiredService<WindowsHubService>().ConnectAsync();
        await WaitUntilAsync(() => State.HubConnectionsOf(_ => true).Count > 0);
    }

    /// <summary>Posts to the stand-in without the app's token, as a control route or another device would.</summary>
    protected async Task<HttpResponseMessage> StubPostAsync(string path, object? body = null)
    {
        using var http = new HttpClient { BaseAddress = new Uri(ApiUrl) };
        return await http.PostAsJsonAsync(path, body);
    }

    /// <summary>Signs in through the app's own auth service, as the login page does.</summary>
    protected async Task SignInAsync(string userName, string password)
    {
        var result = await Services.GetRequiredService<WindowsAuthService>()
            .LoginAsync(new Shared.DTOs.LoginRequest { UserName = userName, Password = password });
        Assert.True(result.Success, result.ErrorMessage);
    }
}
