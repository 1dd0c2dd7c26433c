using CallCenter.Windows.LocalData.Entities;
using Microsoft.EntityFrameworkCore;

namespace CallCenter.Windows.LocalData;

/// <summary>The local SQLite database; only LocalRepository opens it.</summary>
public class LocalDbContext : DbContext
{
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options) { }

    public DbSet<LocalCallRecord> CallRecords => Set<LocalCallRecord>();
    public DbSet<LocalSipAccount> SipAccounts => Set<LocalSipAccount>();
    public DbSet<LocalContactChange> ContactChanges => Set<LocalContactChange>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LocalCallRecord>().HasIndex(c => c.Uid).IsUnique();
        modelBuilder.Entity<LocalCallRecord>().HasIndex(c => c.StartedAt);
    }
}
