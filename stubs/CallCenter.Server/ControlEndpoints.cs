// Stand-in back end: /stub/... routes that let a try or a test make what a real call center
// would. They need no token.
namespace CallCenter.Server;

public static class ControlEndpoints
{
    public static void MapControlEndpoints(this WebApplication app)
    {
        app.MapPost("/stub/offline", (StubState state) => { state.Offline = true; state.AbortHubConnections(); return Results.Ok(); });
        app.MapPost("/stub/online", (StubState state) => { state.Offline = false; return Results.Ok(); });
    }
}
