using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.LocalData;

/// <summary>The one class that reads and writes the local database.</summary>
public interface ILocalRepository
{
    Task AddCallRecordAsync(LocalCallRecord record);

    /// <summary>Applies the change to the stored record and writes only the columns it changed.</summary>
    Task<LocalCallRecord> UpdateCallRecordAsync(Guid uid, Action<LocalCallRecord> change);

    Task<List<LocalCallRecord>> GetUnsyncedCallRecordsAsync();

    /// <summary>Records with a recording that has not reached one of the given targets yet.</summary>
    Task<List<LocalCallRecord>> GetRecordingsAwaitingUploadAsync(bool platform, bool customerStorage);

    /// <summary>Calls started within [fromUtc, toUtc], newest first.</summary>
    Task<List<LocalCallRecord>> GetCallRecordsAsync(DateTime fromUtc, DateTime toUtc, int skip, int take);

    Task<LocalCallStats> GetCallStatsAsync(DateTime fromUtc, DateTime toUtc);

    Task SaveSipAccountAsync(LocalSipAccount account);
    Task<List<LocalSipAccount>> GetUnsyncedSipAccountsAsync();
    Task MarkSipAccountSyncedAsync(int id, int backendSipAccountId);

    Task AddContactChangeAsync(LocalContactChange change);
    /// <summary>Queued address-book changes, oldest first.</summary>
    Task<List<LocalContactChange>> GetContactChangesAsync();
    Task DeleteContactChangeAsync(int id);
}
