using CallCenter.Shared.DTOs;

namespace CallCenter.Windows.Services;

/// <summary>The customer's address book on the server (issue 7).</summary>
public class CrmContactService
{
    public Task<List<CrmContactSimpleDto>> GetFavoritesAsync() => throw new NotImplementedException("issue 7");
    public Task<List<CrmContactSimpleDto>> GetAllAsync(string? search) => throw new NotImplementedException("issue 7");
    public Task<bool> ToggleFavoriteAsync(int id) => throw new NotImplementedException("issue 7");
    public Task<bool> CreateAsync(string fullName, string phoneNumber, string? company, string? email) => throw new NotImplementedException("issue 7");
    public Task<bool> UpdateAsync(int id, string fullName, string phoneNumber, string? company, string? email, bool isFavorite) => throw new NotImplementedException("issue 7");
    public Task<bool> DeleteAsync(int id) => throw new NotImplementedException("issue 7");
}
