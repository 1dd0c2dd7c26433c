// Stand-in back end: builds the stub server so that Program and the tests start the same thing.
namespace CallCenter.Server;

public static class StubServerHost
{
    /// <summary>The stub server with its state seeded from seed.json beside the assembly.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });
        builder.Services.AddSingleton(StubState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<SipServer>().AddHostedService(sp => sp.GetRequiredService<SipServer>());

        var app = builder.Build();
        app.UseMiddleware<StubAuthMiddleware>();

        app.MapGet("/health", () => Results.Ok(new { status = "ok" }));
        app.MapAuthEndpoints();
        app.MapControlEndpoints();
        app.MapCallSyncEndpoints();
        app.MapSipAccountAdminEndpoints();
        app.MapUpdateEndpoints();
        app.MapContactEndpoints();
        app.MapHubEndpoints();
        app.MapCallEndpoints();
        app.MapCampaignEndpoints();
        app.MapSipConnectionEndpoints();
        app.MapSipControlEndpoints();
        app.MapIvrEndpoints();
        return app;
    }
}
