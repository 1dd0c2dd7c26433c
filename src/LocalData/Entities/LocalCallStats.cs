/*
 * Call counts and average duration in seconds, as LocalRepository.GetCallStatsAsync fills them.
 */
namespace CallCenter.Windows.LocalData.Entities;

public class LocalCallStats
{
    public int TotalCalls { get; set; }
    public int AnsweredCalls { get; set; }
    public int MissedCalls { get; set; }
    public double AvgDurationSeconds { get; set; }
}
