using System.Net.Http.Json;
using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>The signed-in user's role, customer and modules, loaded once per sign-in.</summary>
public class WindowsPermissionService
{
    private readonly HttpClient _http;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private CurrentUserDto? _user;
    private int _generation;

    public WindowsPermissionService(HttpClient http) => _http = http;

    public int CustomerRoleId => _user?.CustomerRoleId ?? 0;
    public bool IsAdmin => _user?.IsAdmin ?? false;
    public int? CustomerId => _user?.CustomerId;
    public int? UserId => _user?.UserId;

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
            {
                var generation = _generation;
                var user = await _http.GetFromJsonAsync<CurrentUserDto>("api/auth/me");
                // A sign-in or sign-out while this load ran makes its answer someone else's.
                if (generation == _generation) _user = user;
            }
        }
        catch (HttpRequestException) { }
        finally { _lock.Release(); }
    }

    public void Reset()
    {
        _generation++;
        _user = null;
    }
}
