// Stand-in back end: administration of the customer's SIP gateways and their lines, over the same
// lists the dialer's api/sipaccounts/my/* routes read.
using CallCenter.Shared.DTOs;

namespace CallCenter.Server;

public static class SipAccountAdminEndpoints
{
    public static void MapSipAccountAdminEndpoints(this WebApplication app)
    {
        app.MapGet("/api/sipaccounts", (int? page, int? pageSize, HttpContext context, StubState state) =>
        {
            var user = context.User();
            var size = Math.Max(1, pageSize ?? 20);
            var skip = (Math.Max(1, page ?? 1) - 1) * size;
            lock (state.Lock)
            {
                var accounts = state.SipAccounts.Where(a => a.CustomerId == user.CustomerId).OrderBy(a => a.Id).ToList();
                return Results.Ok(new PagedResult<SipAccountListDto>
                {
                    TotalCount = accounts.Count,
                    Items = accounts.Skip(skip).Take(size).Select(a => ToListDto(state, a)).ToList()
                });
            }
        });

        app.MapPost("/api/sipaccounts", (SipAccountCreateDto dto, HttpContext context, StubState state) =>
        {
            var lines = dto.Lines ?? new();
            var error = Validate(dto) ?? lines.Select(Validate).FirstOrDefault(e => e is not null)
                ?? (lines.DistinctBy(l => l.ChannelNumber).Count() < lines.Count ? "Kanal numaralari tekrar edemez." : null);
            if (error is not null)
                return Results.BadRequest(new OperationResult { ErrorMessage = error });

            var user = context.User();
            lock (state.Lock)
            {
                var account = new StubSipAccount { Id = state.NextId(state.SipAccounts, a => a.Id), CustomerId = user.CustomerId };
                Apply(account, dto);
                state.SipAccounts.Add(account);
                foreach (var line in lines)
                    AddLine(state, account.Id, line);
                return Results.Ok(ToListDto(state, account));
            }
        });

        app.MapPut("/api/sipaccounts/{id:int}", (int id, SipAccountUpdateDto dto, HttpContext context, StubState state) =>
        {
            if (Validate(dto) is { } error)
                return Results.BadRequest(new OperationResult { ErrorMessage = error });
            lock (state.Lock)
            {
                if (Find(context, state, id) is not { } account) return Results.NotFound();
                Apply(account, dto);
                return Results.Ok(ToListDto(state, account));
            }
        });

        app.MapDelete("/api/sipaccounts/{id:int}", (int id, HttpContext context, StubState state) =>
        {
            lock (state.Lock)
            {
                if (Find(context, state, id) is not { } account) return Results.NotFound();
                var lines = state.SipLines.Where(l => l.SipAccountId == id).ToList();
                if (lines.Any(l => l.AssignedUserId is { } userId && state.IsSignedIn(userId)))
                    return Results.Conflict(new OperationResult { ErrorMessage = "Hatlardan biri oturumu acik bir temsilciye atali." });
                state.SipLines.RemoveAll(lines.Contains);
                state.SipAccounts.Remove(account);
                return Results.Ok(new OperationResult { Success = true });
            }
        });

        app.MapGet("/api/sipaccounts/{id:int}/lines", (int id, HttpContext context, StubState state) =>
        {
            lock (state.Lock)
            {
                if (Find(context, state, id) is null) return Results.NotFound();
                return Results.Ok(state.SipLines.Where(l => l.SipAccountId == id).OrderBy(l => l.ChannelNumber)
                    .Select(l => new SipLineListDto
                    {
                        Id = l.Id,
                        ChannelNumber = l.ChannelNumber,
                        Username = l.Username,
                        Description = l.Description,
                        IsActive = l.IsActive,
                        AssignedPersonnelName = state.Users.FirstOrDefault(u => u.Id == l.AssignedUserId)?.FullName
                    }).ToList());
            }
        });

        app.MapPost("/api/sipaccounts/{id:int}/lines", (int id, SipLineCreateDto dto, HttpContext context, StubState state) =>
        {
            if (Validate(dto) is { } error)
                return Results.BadRequest(new OperationResult { ErrorMessage = error });
            lock (state.Lock)
            {
                if (Find(context, state, id) is null) return Results.NotFound();
                if (state.SipLines.Any(l => l.SipAccountId == id && l.ChannelNumber == dto.ChannelNumber))
                    return Results.Conflict(new OperationResult { ErrorMessage = "Bu kanal numarasi zaten kullaniliyor." });
                AddLine(state, id, dto);
                return Results.Ok(new OperationResult { Success = true });
            }
        });

        app.MapDelete("/api/sipaccounts/lines/{lineId:int}", (int lineId, HttpContext context, StubState state) =>
        {
            lock (state.Lock)
            {
                var line = state.SipLines.FirstOrDefault(l => l.Id == lineId);
                if (line is null || Find(context, state, line.SipAccountId) is null) return Results.NotFound();
                state.SipLines.Remove(line);
                return Results.Ok(new OperationResult { Success = true });
            }
        });
    }

    private static StubSipAccount? Find(HttpContext context, StubState state, int id) =>
        state.SipAccounts.FirstOrDefault(a => a.Id == id && a.CustomerId == context.User().CustomerId);

    private static string? Validate(SipAccountUpdateDto dto) =>
        string.IsNullOrWhiteSpace(dto.Name) || string.IsNullOrWhiteSpace(dto.Server) ? "Gateway adi ve sunucu zorunludur." : null;

    private static string? Validate(SipLineCreateDto dto) =>
        string.IsNullOrWhiteSpace(dto.Username) || string.IsNullOrWhiteSpace(dto.Password) ? "Hat kullanici adi ve sifresi zorunludur." : null;

    private static void AddLine(StubState state, int sipAccountId, SipLineCreateDto dto) => state.SipLines.Add(new StubSipLine
    {
        Id = state.NextId(state.SipLines, l => l.Id),
        SipAccountId = sipAccountId,
        ChannelNumber = dto.ChannelNumber,
        Username = dto.Username,
        Password = dto.Password,
        Description = dto.Description
    });

    private static void Apply(StubSipAccount account, SipAccountUpdateDto dto)
    {
        account.Name = dto.Name;
        account.Server = dto.Server;
        account.Port = dto.Port;
        account.Domain = dto.Domain;
        account.Transport = dto.Transport;
        account.WsUri = dto.WsUri;
        account.UseSrtp = dto.UseSrtp;
        account.StunServer = dto.StunServer;
        account.TurnServer = dto.TurnServer;
        account.TurnUsername = dto.TurnUsername;
        account.TurnPassword = dto.TurnPassword;
        account.PreferredCodecs = dto.PreferredCodecs;
        account.JitterBufferMinMs = dto.JitterBufferMinMs;
        account.JitterBufferMaxMs = dto.JitterBufferMaxMs;
        account.IsDefault = dto.IsDefault;
        account.IsActive = dto.IsActive;
    }

    private static SipAccountListDto ToListDto(StubState state, StubSipAccount account)
    {
        var lines = state.SipLines.Where(l => l.SipAccountId == account.Id).ToList();
        return new SipAccountListDto
        {
            Id = account.Id,
            Name = account.Name,
            Server = account.Server,
            Port = account.Port,
            Domain = account.Domain,
            LineCount = lines.Count,
            ActiveLineCount = lines.Count(l => l.IsActive),
            Transport = account.Transport,
            IsDefault = account.IsDefault,
            IsActive = account.IsActive,
            WsUri = account.WsUri,
            UseSrtp = account.UseSrtp,
            StunServer = account.StunServer,
            TurnServer = account.TurnServer,
            PreferredCodecs = account.PreferredCodecs,
            JitterBufferMinMs = account.JitterBufferMinMs,
            JitterBufferMaxMs = account.JitterBufferMaxMs
        };
    }
}
