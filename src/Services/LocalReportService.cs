using CallCenter.Windows.LocalData;
using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.Services;

/// <summary>
/// Reports over the calls kept in the local database. The range is in local time and includes both
/// ends; answered calls are those with an answer time, and only they make the average duration.
/// </summary>
public class LocalReportService
{
    private readonly ILocalRepository _repository;
    private readonly IConfiguration _configuration;

    public LocalReportService(ILocalRepository repository, IConfiguration configuration)
    {
        _repository = repository;
        _configuration = configuration;
    }

    public bool IsAvailable => !string.IsNullOrWhiteSpace(_configuration.GetConnectionString("LocalDb"));

    public Task<LocalCallStats> GetCallStatsAsync(DateTime from, DateTime to) =>
        _repository.GetCallStatsAsync(from.ToUniversalTime(), to.ToUniversalTime());

    /// <summary>Newest first; page counts from 1.</summary>
    public Task<List<LocalCallRecord>> GetCallRecordsAsync(DateTime from, DateTime to, int page, int pageSize) =>
        _repository.GetCallRecordsAsync(from.ToUniversalTime(), to.ToUniversalTime(), (page - 1) * pageSize, pageSize);
}
