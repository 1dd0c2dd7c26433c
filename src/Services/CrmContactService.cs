using System.Net;
using System.Net.Http.Json;
using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>The customer's address book on the server (issue 7).</summary>
public class CrmContactService
{
    private readonly HttpClient _http;

    public CrmContactService(HttpClient http)
    {
        _http = http;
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

    /// <summary>True when the server took the change; a refusal (4xx, 500) throws.</summary>
    private async Task<bool> SendChangeAsync(HttpMethod method, string url, CrmContactSimpleDto? contact)
    {
        return await TrySendAsync(method, url, contact);
    }

    /// <summary>False when the server cannot be reached: no answer or 503.</summary>
    private async Task<bool> TrySendAsync(HttpMethod method, string url, CrmContactSimpleDto? contact)
    {
        try
        {
            using var request = new HttpRequestMessage(method, url) { Content = contact is null ? null : JsonContent.Create(contact) };
            using var response = await _http.SendAsync(request);
            if (response.StatusCode == HttpStatusCode.ServiceUnavailable) return false;
            response.EnsureSuccessStatusCode();
            return true;
        }
        catch (Exception ex) when (ex is HttpRequestException { StatusCode: null } or TaskCanceledException)
        {
            return false;
        }
    }
}
