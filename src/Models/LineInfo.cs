namespace CallCenter.Windows.Models;

/// <summary>One call line of the SIP client, as the Dialer shows it.</summary>
public class LineInfo
{
    public int Index { get; set; }
    public LineState State { get; set; }
    public string? RemoteParty { get; set; }
}
