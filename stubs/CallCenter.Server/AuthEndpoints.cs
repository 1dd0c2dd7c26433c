// Stand-in back end: sign-in, sign-out, password change and the current user.
using CallCenter.Shared.DTOs;
using Microsoft.AspNetCore.SignalR;

namespace CallCenter.Server;

public static class AuthEndpoints
{
    private const string WeakPasswordMessage =
        "Sifre en az 8 karakter olmali ve buyuk harf, kucuk harf, rakam ve ozel karakter icermelidir.";

    public static void MapAuthEndpoints(this WebApplication app)
    {
        app.MapPost("/api/auth/login", async (LoginRequest request, StubState state, IHubContext<CallCenterHub> hub) =>
        {
            StubUser? user;
            lock (state.Lock)
                user = state.Users.FirstOrDefault(u =>
                    string.Equals(u.UserName, request.UserName, StringComparison.OrdinalIgnoreCase) && u.Password == request.Password);
            if (user is null)
                return Results.BadRequest(new LoginResponse { ErrorMessage = "Kullanici adi veya sifre hatali." });
            if (await hub.EndEarlierSessionAsync(state, user) is { } refusal)
                return Results.BadRequest(new LoginResponse { ErrorMessage = refusal });

            return Results.Ok(new LoginResponse
            {
                Success = true,
                Token = state.IssueToken(user),
                FullName = user.FullName,
                MustChangePassword = user.MustChangePassword
            });
        });

        app.MapPost("/api/auth/logout", (HttpContext context, StubState state) =>
        {
            state.RevokeToken(context.Token());
            return Results.Ok();
        });

        app.MapPost("/api/auth/change-password", (ChangePasswordRequest request, HttpContext context, StubState state) =>
        {
            var user = context.User();
            lock (state.Lock)
            {
                if (user.Password != request.CurrentPassword)
                    return Results.BadRequest(new OperationResult { ErrorMessage = "Mevcut sifre hatali." });
                if (!IsStrong(request.NewPassword))
                    return Results.BadRequest(new OperationResult { ErrorMessage = WeakPasswordMessage });
                user.Password = request.NewPassword;
                user.MustChangePassword = false;
            }
            return Results.Ok(new OperationResult { Success = true });
        });

        app.MapGet("/api/auth/me", (HttpContext context) =>
        {
            var user = context.User();
            return Results.Ok(new CurrentUserDto
            {
                UserId = user.Id,
                FullName = user.FullName,
                CustomerRoleId = user.CustomerRoleId,
                IsAdmin = user.IsAdmin,
                CustomerId = user.CustomerId,
                ModuleIds = user.ModuleIds
            });
        });

        // Reached only with a live token: a revoked or replaced one gets 401 from the middleware.
        app.MapGet("/api/auth/session-active", () => Results.Ok(true));
    }

    /// <summary>At least 8 characters with an upper-case and a lower-case letter, a digit and another sign.</summary>
    public static bool IsStrong(string password) =>
        password.Length >= 8 && password.Any(char.IsUpper) && password.Any(char.IsLower)
        && password.Any(char.IsDigit) && password.Any(c => !char.IsLetterOrDigit(c));
}
