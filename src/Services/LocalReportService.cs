using CallCenter.Windows.LocalData.Entities;

namespace CallCenter.Windows.Services;

/// <summary>Reports over the calls kept in the local database (issue 6).</summary>
public class LocalReportService
{
    public bool IsAvailable => false;
    public Task<LocalCallStats> GetCallStatsAsync(DateTime from, DateTime to) => throw new NotImplementedException("issue 6");
    public Task<List<LocalCallRecord>> GetCallRecordsAsync(DateTime from, DateTime to, int page, int pageSize) => throw new NotImplementedException("issue 6");
}
