/*
 * Registers the app's services in a dependency injection container as singletons, so each service
 * has one instance shared app-wide. Data protection and authorization are configured first, and
 * the HttpClient is built from SecureStorage and WindowsSessionEvents.
 */
using CallCenter.Windows.LocalData;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.DataProtection;

namespace CallCenter.Windows.Services;

public static class ServiceRegistration
{
    /// <summary>Every service of the app; Program and the tests both call this.</summary>
    public static IServiceCollection AddCallCenterServices(this IServiceCollection services, IConfiguration configuration)
    {
        // Keys persist under the app data directory with a fixed application name, so values
        // encrypted by SecureStorage stay readable across restarts.
        services.AddDataProtection()
            .SetApplicationName("CallCenter.Windows")
            .PersistKeysToFileSystem(new DirectoryInfo(Path.Combine(AppPaths.DataDirectory, "keys")));
        services.AddAuthorizationCore();

        services.AddSingleton<SecureStorage>();
        services.AddSingleton<WindowsSessionEvents>();
        services.AddSingleton<ToastService>();
        // Outgoing requests go through AuthTokenHandler and then HttpClientHandler, which sends
        // them.
        services.AddSingleton(sp => new HttpClient(new AuthTokenHandler(
            sp.GetRequiredService<SecureStorage>(), sp.GetRequiredService<WindowsSessionEvents>())
        {
            InnerHandler = new HttpClientHandler()
        })
        {
            // A missing Api:BaseUrl throws when the HttpClient is first resolved, not during
            // registration.
            BaseAddress = new Uri(configuration["Api:BaseUrl"] ?? throw new InvalidOperationException("Api:BaseUrl is not set"))
        });
        services.AddSingleton<AuthenticationStateProvider, AppAuthenticationStateProvider>();
        services.AddSingleton<WindowsPermissionService>();
        services.AddSingleton<WindowsAuthService>();
        services.AddSingleton<WindowsHubService>();
        services.AddSingleton<ISipService, SipService>();
        services.AddSingleton<SystemTrayService>();
        services.AddSingleton<IncomingCallPipelineService>();
        services.AddSingleton<ILocalRepository, LocalRepository>();
        services.AddSingleton<CallSyncService>();
        services.AddSingleton<RecordingUploadService>();
        services.AddSingleton<BackgroundSyncService>();
        // The hosted service resolves the registered singleton, so the background runner and
        // injected users share one instance.
        services.AddHostedService(sp => sp.GetRequiredService<BackgroundSyncService>());
        services.AddSingleton<LocalReportService>();
        services.AddSingleton<CrmContactService>();
        services.AddSingleton<UpdateService>();
        return services;
    }
}
