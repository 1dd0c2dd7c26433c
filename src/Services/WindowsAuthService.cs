/*
 * Signs the agent in through the server's auth endpoints and stores the token, full name and
 * must-change-password flag in SecureStorage; sign-out clears those keys. Sign-in and sign-out
 * both reset the permission cache and notify the authentication state provider, and sign-in also
 * drops any kept session invalidation. In sign-in and password change, network, timeout and JSON
 * failures become UnreachableMessage instead of being thrown. The session check counts an
 * unreachable server as an active session.
 */
using System.Net;
using System.Net.Http.Json;
using CallCenter.Shared.DTOs;
using Microsoft.AspNetCore.Components.Authorization;

namespace CallCenter.Windows.Services;

/// <summary>Signs the agent in and out against the server and keeps the session in SecureStorage.</summary>
public class WindowsAuthService
{
    /// <summary>
    /// This storage key holds the string "true" or "false".
    /// </summary>
    public const string MustChangePasswordKey = "must_change_pw";
    private const string UnreachableMessage = "Sunucuya baglanilamadi.";

    private readonly HttpClient _http;
    private readonly SecureStorage _storage;
    private readonly AppAuthenticationStateProvider _authState;
    private readonly WindowsPermissionService _permissions;
    private readonly WindowsSessionEvents _sessionEvents;

    public WindowsAuthService(HttpClient http, SecureStorage storage, AuthenticationStateProvider authState,
        WindowsPermissionService permissions, WindowsSessionEvents sessionEvents)
    {
        _http = http;
        _storage = storage;
        // The registered AuthenticationStateProvider must be an AppAuthenticationStateProvider, or
        // this cast throws.
        _authState = (AppAuthenticationStateProvider)authState;
        _permissions = permissions;
        _sessionEvents = sessionEvents;
    }

    public async Task<LoginResponse> LoginAsync(LoginRequest request)
    {
        // A blank user name or password is rejected here without sending any request.
        if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrWhiteSpace(request.Password))
            return new LoginResponse { ErrorMessage = "Kullanici adi ve sifre zorunludur." };

        LoginResponse? result;
        try
        {
            var response = await _http.PostAsJsonAsync("api/auth/login", request);
            // The status code is not checked, so an error body carrying ErrorMessage still reaches
            // the caller; a body that is not JSON becomes UnreachableMessage through the catch.
            result = await response.Content.ReadFromJsonAsync<LoginResponse>();
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return new LoginResponse { ErrorMessage = UnreachableMessage };
        }

        // Nothing is stored unless the response is a success with a token. A null body becomes
        // UnreachableMessage.
        if (result is not { Success: true } || string.IsNullOrEmpty(result.Token))
            return result ?? new LoginResponse { ErrorMessage = UnreachableMessage };

        await _storage.SetAsync(AppAuthenticationStateProvider.TokenKey, result.Token);
        await _storage.SetAsync(AppAuthenticationStateProvider.FullNameKey, result.FullName);
        await _storage.SetAsync(MustChangePasswordKey, result.MustChangePassword ? "true" : "false");
        // Reset bumps the permission generation, so a load still running for the previous user is
        // discarded and the next LoadAsync asks the server again.
        _permissions.Reset();
        // Drops an invalidation kept from the ended session, so it cannot sign out the one just
        // started.
        _sessionEvents.ClearKept();
        _authState.NotifyChanged();
        return result;
    }

    public async Task<OperationResult> ChangePasswordAsync(ChangePasswordRequest request)
    {
        try
        {
            var response = await _http.PostAsJsonAsync("api/auth/change-password", request);
            var result = await response.Content.ReadFromJsonAsync<OperationResult>() ?? new OperationResult();
            // Only a successful change clears the stored must-change flag.
            if (result.Success)
                await _storage.SetAsync(MustChangePasswordKey, "false");
            return result;
        }
        catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or TaskCanceledException)
        {
            return new OperationResult { ErrorMessage = UnreachableMessage };
        }
    }

    public Task<string?> GetFullNameAsync() => _storage.GetAsync(AppAuthenticationStateProvider.FullNameKey);

    /// <summary>Revokes the token on the server, then clears the local session.</summary>
    public async Task LogoutAsync()
    {
        // When the request fails with HttpRequestException, the local session is still cleared.
        try { await _http.PostAsync("api/auth/logout", null); }
        catch (HttpRequestException) { }
        await ForceLogoutAsync();
    }

    /// <summary>Clears the local session only; the server already ended it.</summary>
    public async Task ForceLogoutAsync()
    {
        // Writes null into each key that sign-in filled.
        await _storage.SetAsync(AppAuthenticationStateProvider.TokenKey, null);
        await _storage.SetAsync(AppAuthenticationStateProvider.FullNameKey, null);
        await _storage.SetAsync(MustChangePasswordKey, null);
        _permissions.Reset();
        _authState.NotifyChanged();
    }

    /// <summary>
    /// WindowsHubService uses this as its AccessTokenProvider, so each hub connect reads the
    /// current stored token.
    /// </summary>
    public Task<string?> GetTokenAsync() => _storage.GetAsync(AppAuthenticationStateProvider.TokenKey);

    /// <summary>
    /// False once the server has revoked or replaced this session's token. When the server cannot
    /// be reached the session is taken as active, so the app still starts offline.
    /// </summary>
    public async Task<bool> IsCurrentSessionActiveAsync()
    {
        try
        {
            var response = await _http.GetAsync("api/auth/session-active");
            // 401 is the one answer that ends the session; any other non-success status counts as
            // active, as an unreachable server does.
            if (response.StatusCode == HttpStatusCode.Unauthorized) return false;
            if (!response.IsSuccessStatusCode) return true;
            return await response.Content.ReadFromJsonAsync<bool>();
        }
        catch (HttpRequestException)
        {
            return true;
        }
    }
}
