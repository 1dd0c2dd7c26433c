// Stand-in back end: the signed-in agent's IVR settings, read by the app for each incoming SIP call.
using CallCenter.Shared.DTOs;

namespace CallCenter.Server;

public static class IvrEndpoints
{
    public static void MapIvrEndpoints(this WebApplication app)
    {
        app.MapGet("/api/ivr/my", (HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
            {
                var settings = state.IvrSettings.FirstOrDefault(s => s.UserId == user.Id);
                return Results.Ok(settings is null ? new IvrSettingsDto() : new IvrSettingsDto
                {
                    IsEnabled = settings.IsEnabled,
                    DelaySeconds = settings.DelaySeconds,
                    DtmfTimeoutSeconds = settings.DtmfTimeoutSeconds,
                    Options = settings.Options.ToList()
                });
            }
        });
    }
}
