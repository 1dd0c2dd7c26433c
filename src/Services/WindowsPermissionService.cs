using System.Net.Http.Json;
using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>The signed-in user's role, customer and modules, loaded once per sign-in.</summary>
public class WindowsPermissionService
{
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CurrentUserDto? _user;

    public WindowsPermissionService(HttpClient http) => _http = http;

    public int CustomerRoleId => _user?.CustomerRoleId ?? 0;
    public bool IsAdmin => _user?.IsAdmin ?? false;
    public int? CustomerId => _user?.CustomerId;

    public bool HasModule(int moduleId) => _user?.ModuleIds.Contains(moduleId) ?? false;
    public bool HasModule(AppModule module) => HasModule((int)module);

    /// <summary>Asks the server once; a failed load is tried again on the next call.</summary>
    public async Task LoadAsync()
    {
        if (_user is not null) return;
        await _lock.WaitAsync();
        try
        {
            if (_user is null)
                _user = await _http.GetFromJsonAsync<CurrentUserDto>("api/auth/me");
        }
        catch (HttpRequestException) { }
        finally { _lock.Release(); }
    }

    public void Reset() => _user = null;
}
