/*
 * Stores key/value strings as one JSON dictionary file, each value encrypted with a data protector
 * under a fixed purpose. Every read and write goes through one semaphore, and SetAsync rewrites
 * the whole file while holding it.
 */
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace CallCenter.Windows.Services;

/// <summary>
/// Small key/value store for the agent's session and preferences, kept in the user's local app
/// data with every value encrypted by ASP.NET Core Data Protection.
/// </summary>
public class SecureStorage
{
    private readonly IDataProtector _protector;
    private readonly string _path;
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SecureStorage(IDataProtectionProvider provider)
    {
        // The purpose string isolates these values; data protected under any other purpose fails
        // to unprotect here.
        _protector = provider.CreateProtector("CallCenter.SecureStorage");
        _path = Path.Combine(AppPaths.DataDirectory, "secure-storage.json");
    }

    public async Task<string?> GetAsync(string key)
    {
        var values = await ReadAsync();
        if (!values.TryGetValue(key, out var protectedValue)) return null;
        // A value that no longer decrypts, for example after the key ring changes, reads as absent
        // instead of throwing.
        try { return _protector.Unprotect(protectedValue); }
        catch (System.Security.Cryptography.CryptographicException) { return null; }
    }

    public async Task SetAsync(string key, string? value)
    {
        // Read, change and write happen under one lock so two concurrent SetAsync calls cannot
        // lose each other's update.
        await _lock.WaitAsync();
        try
        {
            var values = await ReadUnlockedAsync();
            if (value is null) values.Remove(key);
            else values[key] = _protector.Protect(value);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, JsonSerializer.Serialize(values));
        }
        finally { _lock.Release(); }
    }

    private async Task<Dictionary<string, string>> ReadAsync()
    {
        await _lock.WaitAsync();
        try { return await ReadUnlockedAsync(); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// The caller must already hold _lock; SemaphoreSlim is not reentrant, so SetAsync cannot call
    /// ReadAsync. A missing file or JSON null gives an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, string>> ReadUnlockedAsync()
    {
        if (!File.Exists(_path)) return new();
        return JsonSerializer.Deserialize<Dictionary<string, string>>(await File.ReadAllTextAsync(_path)) ?? new();
    }
}
