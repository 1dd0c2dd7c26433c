// Stand-in back end: the agent's SIP gateways and line (assigning a free line of a gateway,
// releasing it); the connection info points at the SIP server stand-in on this machine (its TLS
// port for a TLS gateway, its WebSocket URI for a WSS one).
using CallCenter.Shared.DTOs;

namespace CallCenter.Server;

public static class SipConnectionEndpoints
{
    public static void MapSipConnectionEndpoints(this WebApplication app)
    {
        app.MapGet("/api/sipaccounts/my/gateways", (HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
                return Results.Ok(state.SipAccounts
                    .Where(a => a.CustomerId == user.CustomerId && a.IsActive)
                    .OrderByDescending(a => a.IsDefault).ThenBy(a => a.Id)
                    .Select(a => new SipGatewaySummaryDto { Id = a.Id, Name = a.Name, Transport = a.Transport })
                    .ToList());
        });

        // The agent keeps the line it holds on the gateway unless that line is excluded or a new
        // one is asked for; otherwise it gets the free line with the lowest channel, never the
        // excluded one, and gives back any other line it held.
        app.MapGet("/api/sipaccounts/my/connection", (int? gatewayId, int? excludeLineId, bool? forceNewLine,
            HttpContext context, StubState state, SipServer sip) =>
        {
            var user = context.User();
            lock (state.Lock)
            {
                var held = state.SipLines.Where(l => l.AssignedUserId == user.Id).ToList();
                var accounts = state.SipAccounts.Where(a => a.CustomerId == user.CustomerId && a.IsActive).ToList();
                var account = gatewayId > 0
                    ? accounts.FirstOrDefault(a => a.Id == gatewayId)
                    : accounts.FirstOrDefault(a => held.Any(l => l.SipAccountId == a.Id))
                      ?? accounts.OrderByDescending(a => a.IsDefault).ThenBy(a => a.Id).FirstOrDefault();
                if (account is null)
                    return Results.NotFound(new OperationResult { ErrorMessage = "Gateway tanimli degil." });

                var line = held.FirstOrDefault(l => l.SipAccountId == account.Id && l.Id != excludeLineId && forceNewLine != true);
                line ??= state.SipLines
                    .Where(l => l.SipAccountId == account.Id && l.IsActive && l.AssignedUserId is null && l.Id != excludeLineId)
                    .OrderBy(l => l.ChannelNumber)
                    .FirstOrDefault();
                if (line is null)
                    return Results.Conflict(new OperationResult { ErrorMessage = "Gateway uzerinde bos kanal yok." });

                foreach (var other in held.Where(l => l != line)) other.AssignedUserId = null;
                line.AssignedUserId = user.Id;
                state.SipLastLineOfUser[user.Id] = line.Id;
                var domain = account.Domain ?? sip.Host;
                return Results.Ok(new SipConnectionInfoDto
                {
                    SipAccountId = account.Id,
                    SipLineId = line.Id,
                    ChannelNumber = line.ChannelNumber,
                    AuthUsername = line.Username,
                    Password = line.Password,
                    SipUri = $"sip:{line.Username}@{domain}",
                    Server = sip.Host,
                    Port = account.Transport.Equals("TLS", StringComparison.OrdinalIgnoreCase) ? sip.TlsPort : sip.Port,
                    Domain = domain,
                    Transport = account.Transport,
                    WsUri = account.Transport.Equals("WSS", StringComparison.OrdinalIgnoreCase) ? sip.WsUri : null,
                    DisplayName = $"{account.Name} - {line.Description ?? "Kanal " + line.ChannelNumber}",
                    GatewayName = account.Name,
                    OutboundDialPrefix = account.OutboundDialPrefix,
                    UseChannelRoutingPrefix = account.UseChannelRoutingPrefix,
                    VoicemailNumber = account.VoicemailNumber
                });
            }
        });

        app.MapPost("/api/sipaccounts/my/release", (HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
                foreach (var line in state.SipLines.Where(l => l.AssignedUserId == user.Id))
                    line.AssignedUserId = null;
            return Results.Ok(new OperationResult { Success = true });
        });
    }
}
