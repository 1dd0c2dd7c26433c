/*
 * Implements ILocalRepository with EF Core over SQLite. Each method opens its own LocalDbContext
 * from options built once on first use, does one piece of work and disposes it, so nothing stays
 * tracked between calls. The queue reads use AsNoTracking and order by Id, giving oldest-first
 * lists of unsynced calls, unsynced gateways, pending recordings and contact changes; marking a
 * gateway synced and deleting a contact change each run one UPDATE or DELETE without loading rows.
 */
using CallCenter.Windows.LocalData.Entities;
using CallCenter.Windows.Services;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CallCenter.Windows.LocalData;

/// <summary>
/// Opens a short-lived context per call over the file named by ConnectionStrings:LocalDb; a relative
/// file name goes under AppPaths.DataDirectory. The file and its tables are created on first use.
/// </summary>
public class LocalRepository : ILocalRepository
{
    /// <summary>
    /// Lazy, so configuration is read and the file created only when the first method runs; its
    /// default thread-safe mode runs CreateDatabase once even for concurrent first calls, and an
    /// exception it throws is cached and rethrown on later calls.
    /// </summary>
    private readonly Lazy<DbContextOptions<LocalDbContext>> _options;

    public LocalRepository(IConfiguration configuration) => _options = new(() => CreateDatabase(configuration));

    private static DbContextOptions<LocalDbContext> CreateDatabase(IConfiguration configuration)
    {
        // A missing LocalDb connection string throws here, on first use rather than at
        // construction.
        var connection = new SqliteConnectionStringBuilder(configuration.GetConnectionString("LocalDb")
            ?? throw new InvalidOperationException("Lokal veritabani yapilandirilmamis (ConnectionStrings:LocalDb)."));
        // A relative name such as "calls.db" is moved inside AppPaths.DataDirectory, which is
        // created first; a rooted path is used as given.
        if (!Path.IsPathRooted(connection.DataSource))
        {
            Directory.CreateDirectory(AppPaths.DataDirectory);
            connection.DataSource = Path.Combine(AppPaths.DataDirectory, connection.DataSource);
        }

        var options = new DbContextOptionsBuilder<LocalDbContext>().UseSqlite(connection.ToString()).Options;
        using var db = new LocalDbContext(options);
        // EnsureCreated builds the tables only when the database does not exist yet; an existing
        // file keeps its schema even if the model has changed.
        db.Database.EnsureCreated();
        return options;
    }

    private LocalDbContext Open() => new(_options.Value);

    public async Task AddCallRecordAsync(LocalCallRecord record)
    {
        await using var db = Open();
        db.CallRecords.Add(record);
        await db.SaveChangesAsync();
    }

    public async Task<LocalCallRecord> UpdateCallRecordAsync(Guid uid, Action<LocalCallRecord> change)
    {
        await using var db = Open();
        // SingleAsync throws when no record has this Uid; the unique index on Uid rules out more
        // than one.
        var record = await db.CallRecords.SingleAsync(c => c.Uid == uid);
        change(record);
        await db.SaveChangesAsync();
        return record;
    }

    public async Task<List<LocalCallRecord>> GetUnsyncedCallRecordsAsync()
    {
        await using var db = Open();
        return await db.CallRecords.AsNoTracking().Where(c => !c.IsSyncedToBackend).OrderBy(c => c.Id).ToListAsync();
    }

    public async Task<List<LocalCallRecord>> GetRecordingsAwaitingUploadAsync(bool platform, bool customerStorage)
    {
        await using var db = Open();
        // A record qualifies when it has a recording and at least one requested target is still
        // pending; with platform true and customerStorage false, records not yet on the platform
        // match whatever their customer storage flag, and with both false nothing matches.
        return await db.CallRecords.AsNoTracking()
            .Where(c => c.RecordingPath != null
                && ((platform && !c.RecordingUploadedToPlatform) || (customerStorage && !c.RecordingUploadedToCustomerStorage)))
            .OrderBy(c => c.Id)
            .ToListAsync();
    }

    public async Task<List<LocalCallRecord>> GetCallRecordsAsync(DateTime fromUtc, DateTime toUtc, int skip, int take)
    {
        await using var db = Open();
        // Skip and take page the newest-first list; skip 20, take 20 gives the second page of
        // twenty.
        return await InRange(db, fromUtc, toUtc).OrderByDescending(c => c.StartedAt).Skip(skip).Take(take).ToListAsync();
    }

    public async Task<LocalCallStats> GetCallStatsAsync(DateTime fromUtc, DateTime toUtc)
    {
        await using var db = Open();
        var calls = InRange(db, fromUtc, toUtc);
        // Answered means AnsweredAt is set, whatever Status says; missed counts only Status
        // "Missed".
        var answered = calls.Where(c => c.AnsweredAt != null);
        // Each figure is its own query over the same range. Casting to double? makes AverageAsync
        // give null instead of throwing when nothing was answered, and ?? 0 turns that into 0;
        // answered durations of 30 and 90 give 60.
        return new LocalCallStats
        {
            TotalCalls = await calls.CountAsync(),
            AnsweredCalls = await answered.CountAsync(),
            MissedCalls = await calls.CountAsync(c => c.Status == "Missed"),
            AvgDurationSeconds = await answered.AverageAsync(c => (double?)c.DurationSeconds) ?? 0
        };
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private static IQueryable<LocalCallRecord> InRange(LocalDbContext db, DateTime fromUtc, DateTime toUtc) =>
        db.CallRecords.AsNoTracking().Where(c => c.StartedAt >= fromUtc && c.StartedAt <= toUtc);

    public async Task SaveSipAccountAsync(LocalSipAccount account)
    {
        await using var db = Open();
        db.SipAccounts.Add(account);
        await db.SaveChangesAsync();
    }

    public async Task<List<LocalSipAccount>> GetUnsyncedSipAccountsAsync()
    {
        await using var db = Open();
        return await db.SipAccounts.AsNoTracking().Where(s => !s.IsSyncedToBackend).OrderBy(s => s.Id).ToListAsync();
    }

    public async Task MarkSipAccountSyncedAsync(int id, int backendSipAccountId)
    {
        await using var db = Open();
        // Runs as one UPDATE in the database without tracking; an unknown id updates nothing and
        // does not throw.
        await db.SipAccounts.Where(s => s.Id == id).ExecuteUpdateAsync(s => s
            .SetProperty(a => a.IsSyncedToBackend, true)
            .SetProperty(a => a.BackendSipAccountId, backendSipAccountId));
    }

    public async Task AddContactChangeAsync(LocalContactChange change)
    {
        await using var db = Open();
        db.ContactChanges.Add(change);
        await db.SaveChangesAsync();
    }

    public async Task<List<LocalContactChange>> GetContactChangesAsync()
    {
        await using var db = Open();
        return await db.ContactChanges.AsNoTracking().OrderBy(c => c.Id).ToListAsync();
    }

    public async Task DeleteContactChangeAsync(int id)
    {
        await using var db = Open();
        // Runs as one DELETE; an id that is already gone deletes nothing and does not throw.
        await db.ContactChanges.Where(c => c.Id == id).ExecuteDeleteAsync();
    }
}
