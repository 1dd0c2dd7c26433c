using CallCenter.Windows.LocalData.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace CallCenter.Windows.LocalData;

/// <summary>The local SQLite database; only LocalRepository opens it.</summary>
public class LocalDbContext : DbContext
{
    public LocalDbContext(DbContextOptions<LocalDbContext> options) : base(options) { }

    public DbSet<LocalCallRecord> CallRecords => Set<LocalCallRecord>();
    public DbSet<LocalSipAccount> SipAccounts => Set<LocalSipAccount>();
    public DbSet<LocalContactChange> ContactChanges => Set<LocalContactChange>();

    /// <summary>Every time is kept in UTC; SQLite gives it back without a kind, so it is marked UTC on read.</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcConverter>();
    }

    private class UtcConverter() : ValueConverter<DateTime, DateTime>(v => v, v => DateTime.SpecifyKind(v, DateTimeKind.Utc));

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<LocalCallRecord>().HasIndex(c => c.Uid).IsUnique();
        modelBuilder.Entity<LocalCallRecord>().HasIndex(c => c.StartedAt);
    }
}
