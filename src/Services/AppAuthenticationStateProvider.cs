using System.Security.Claims;
using Microsoft.AspNetCore.Components.Authorization;

namespace CallCenter.Windows.Services;

/// <summary>The app's own provider: signed in while SecureStorage holds a token.</summary>
public class AppAuthenticationStateProvider : AuthenticationStateProvider
{
    public const string TokenKey = "auth_token";
    public const string FullNameKey = "full_name";

    private readonly SecureStorage _storage;

    public AppAuthenticationStateProvider(SecureStorage storage) => _storage = storage;

    public override async Task<AuthenticationState> GetAuthenticationStateAsync()
    {
        // Only the token decides sign-in; a null or empty token counts as signed out.
        var token = await _storage.GetAsync(TokenKey);
        if (string.IsNullOrEmpty(token))
            return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));

        // A missing name still yields an authenticated identity, with an empty name.
        var name = await _storage.GetAsync(FullNameKey) ?? string.Empty;
        // Giving an authentication type is what makes IsAuthenticated true.
        var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, name) }, "CallCenter");
        return new AuthenticationState(new ClaimsPrincipal(identity));
    }

    /// <summary>
    /// Call after writing or clearing the token, so components re-read the state.
    /// </summary>
    public void NotifyChanged() => NotifyAuthenticationStateChanged(GetAuthenticationStateAsync());
}
