/*
 * Today's call counts, total and average duration in seconds, answered, missed, inbound and
 * outbound counts, plus recent calls, an empty list by default.
 */
namespace CallCenter.Shared.DTOs;

public class MyStatsResponse
{
    public int TodayTotalCalls { get; set; }
    public int TodayTotalDurationSeconds { get; set; }
    public int TodayAnsweredCalls { get; set; }
    public int TodayMissedCalls { get; set; }
    public int TodayOutboundCalls { get; set; }
    public int TodayInboundCalls { get; set; }
    public int TodayAvgDurationSeconds { get; set; }
    public List<RecentCallDto> RecentCalls { get; set; } = new();
}
