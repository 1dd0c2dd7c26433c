using System.Net;
using System.Net.Http.Headers;

namespace CallCenter.Windows.Services;

/// <summary>
/// Puts the signed-in token on every request, and turns a 401 to a request that carried one into
/// WindowsSessionEvents.SessionInvalidated.
/// </summary>
public class AuthTokenHandler : DelegatingHandler
{
    private readonly SecureStorage _storage;
    private readonly WindowsSessionEvents _sessionEvents;

    public AuthTokenHandler(SecureStorage storage, WindowsSessionEvents sessionEvents)
    {
        _storage = storage;
        _sessionEvents = sessionEvents;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        // Read on every request, so a new or cleared token applies at once.
        var token = await _storage.GetAsync(AppAuthenticationStateProvider.TokenKey);
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await base.SendAsync(request, cancellationToken);
        // A 401 on a request sent without a token leaves the session alone.
        if (response.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(token))
            _ = _sessionEvents.RaiseSessionInvalidatedAsync("Oturumunuz sonlandirildi. Lutfen tekrar giris yapin.");
        return response;
    }
}
