// Stand-in back end: every api/ route needs a live bearer token (the hub takes it as
// access_token); while the control endpoint has taken the server offline, api/ and the hub answer 503.
namespace CallCenter.Server;

public class StubAuthMiddleware
{
    private readonly RequestDelegate _next;

    public StubAuthMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, StubState state)
    {
        var path = context.Request.Path;
        var isApi = path.StartsWithSegments("/api");
        if ((isApi || path.StartsWithSegments("/hubs")) && state.Offline)
        {
            context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            return;
        }

        if ((isApi && !path.StartsWithSegments("/api/auth/login")) || path.StartsWithSegments("/hubs"))
        {
            var header = context.Request.Headers.Authorization.ToString();
            var token = header.StartsWith("Bearer ", StringComparison.Ordinal)
                ? header["Bearer ".Length..]
                : context.Request.Query["access_token"].ToString();
            var user = state.UserForToken(token);
            if (user is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            context.Items[StubState.UserItem] = user;
            context.Items[StubState.TokenItem] = token;
        }

        await _next(context);
    }
}
