using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using CallCenter.Shared.DTOs;
using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.Services;

/// <summary>The customer's address book on the server.</summary>
public class CrmContactService
{
    private readonly HttpClient _http;
    private readonly ILocalRepository _repository;

    public CrmContactService(HttpClient http, ILocalRepository repository)
    {
        _http = http;
        _repository = repository;
    }

    public Task<List<CrmContactSimpleDto>> GetFavoritesAsync() => GetListAsync("api/contacts/favorites");

    /// <summary>Contacts whose name, number or company contains the text (any case); empty text lists all.</summary>
    public Task<List<CrmContactSimpleDto>> GetAllAsync(string? search) => GetListAsync(string.IsNullOrWhiteSpace(search)
        ? "api/contacts"
        : "api/contacts?search=" + Uri.EscapeDataString(search.Trim()));

    /// <summary>True when the server took the toggle; it is not queued offline.</summary>
    public async Task<bool> ToggleFavoriteAsync(int id)
    {
        try
        {
            using var response = await _http.PostAsync($"api/contacts/{id}/favorite", null);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }

    public Task<bool> CreateAsync(string fullName, string phoneNumber, string? company, string? email) =>
        SendChangeAsync(HttpMethod.Post, "api/contacts",
            new CrmContactSimpleDto { FullName = fullName, PhoneNumber = phoneNumber, Company = company, Email = email });

    public Task<bool> UpdateAsync(int id, string fullName, string phoneNumber, string? company, string? email, bool isFavorite) =>
        SendChangeAsync(HttpMethod.Put, $"api/contacts/{id}",
            new CrmContactSimpleDto { Id = id, FullName = fullName, PhoneNumber = phoneNumber, Company = company, Email = email, IsFavorite = isFavorite });

    public Task<bool> DeleteAsync(int id) => SendChangeAsync(HttpMethod.Delete, $"api/contacts/{id}", null);

    /// <summary>The Dialer's contact picker does not catch, so an unreachable server gives an empty list.</summary>
    private async Task<List<CrmContactSimpleDto>> GetListAsync(string url)
    {
        try
        {
            return await _http.GetFromJsonAsync<List<CrmContactSimpleDto>>(url) ?? new();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new();
        }
    }

    /// <summary>
    /// True when the server took the change. When it cannot take it now, the change is queued in the
    /// local database for the background sync and false is returned; a refusal throws.
    /// </summary>
    private async Task<bool> SendChangeAsync(HttpMethod method, string path, CrmContactSimpleDto? contact)
    {
        var change = new LocalContactChange
        {
            Method = method.Method,
            Path = path,
            ContactJson = contact is null ? null : JsonSerializer.Serialize(contact, JsonSerializerOptions.Web)
        };
        if (await TrySendAsync(change)) return true;
        await _repository.AddContactChangeAsync(change);
        return false;
    }

    /// <summary>
    /// Sends the queued changes oldest first, removing each the server took or refused (a refusal
    /// would never be taken); stops at the first the server still cannot take.
    /// </summary>
    public async Task FlushQueueAsync(CancellationToken cancellationToken)
    {
        foreach (var change in await _repository.GetContactChangesAsync())
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                if (!await TrySendAsync(change)) return;
            }
            catch (HttpRequestException) { }
            await _repository.DeleteContactChangeAsync(change.Id);
        }
    }

    /// <summary>False when the server cannot take the change now: no answer, 503, or no live session (401).</summary>
    private async Task<bool> TrySendAsync(LocalContactChange change)
    {
        try
        {
            using var request = new HttpRequestMessage(new HttpMethod(change.Method), change.Path)
            {
                Content = change.ContactJson is null ? null : new StringContent(change.ContactJson, Encoding.UTF8, "application/json")
            };
            using var response = await _http.SendAsync(request);
            if (response.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.Unauthorized) return false;
            // A contact that is already gone counts as deleted: the pages do not catch a refused delete.
            if (response.StatusCode == HttpStatusCode.NotFound && request.Method == HttpMethod.Delete) return true;
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            return false;
        }
    }
}
