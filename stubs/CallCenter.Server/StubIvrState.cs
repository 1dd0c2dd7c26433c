// Stand-in back end: each agent's IVR for incoming SIP calls (seed key ivrSettings); an agent
// without an entry has none.
using CallCenter.Shared.DTOs;

namespace CallCenter.Server;

public class StubIvrSettings
{
    public int UserId { get; set; }
    public bool IsEnabled { get; set; }
    public int DelaySeconds { get; set; }
    public int DtmfTimeoutSeconds { get; set; }
    public List<IvrOptionDto> Options { get; set; } = new();
}

public partial class StubState
{
    public List<StubIvrSettings> IvrSettings { get; set; } = new();
}
