// Stand-in back end: /stub/sip/... routes that make what callers of a real gateway would: ring an
// agent's line, press keys, hang up, leave voicemail; and show the calls with their digits.
namespace CallCenter.Server;

public static class SipControlEndpoints
{
    public static void MapSipControlEndpoints(this WebApplication app)
    {
        app.MapGet("/stub/sip/calls", (StubState state) =>
        {
            lock (state.Lock) return Results.Ok(state.SipCalls.ToList());
        });

        // Rings the user's line from a number; 404 when the user has no registered line.
        app.MapPost("/stub/sip/ring", async (string user, string from, StubState state, SipServer sip) =>
        {
            int? userId;
            lock (state.Lock)
                userId = state.Users.FirstOrDefault(u => string.Equals(u.UserName, user, StringComparison.OrdinalIgnoreCase))?.Id;
            var call = userId is null ? null : await sip.RingUserAsync(userId.Value, from);
            return call is null ? Results.NotFound("Kullanicinin kayitli hatti yok.") : Results.Ok(call);
        });

        app.MapPost("/stub/sip/calls/{id:int}/dtmf", async (int id, string digits, StubState state, SipServer sip) =>
        {
            var call = Find(state, id);
            return call is not null && await sip.SendDtmfAsync(call, digits) ? Results.Ok() : Results.Conflict("Cagri acik degil.");
        });

        app.MapPost("/stub/sip/calls/{id:int}/hangup", async (int id, StubState state, SipServer sip) =>
        {
            var call = Find(state, id);
            return call is not null && await sip.HangUpAsync(call) ? Results.Ok() : Results.Conflict("Cagri acik degil.");
        });

        app.MapPost("/stub/sip/lines/{id:int}/voicemail", async (int id, int count, StubState state, SipServer sip) =>
        {
            lock (state.Lock)
            {
                var line = state.SipLines.FirstOrDefault(l => l.Id == id);
                if (line is null) return Results.NotFound();
                line.VoicemailCount = count;
            }
            await sip.NotifyVoicemailAsync(id);
            return Results.Ok();
        });
    }

    private static StubSipCall? Find(StubState state, int id)
    {
        lock (state.Lock) return state.SipCalls.FirstOrDefault(c => c.Id == id);
    }
}
