// Stand-in back end: the SIP server stand-in's state (seeded numbers, live registrations, calls).
namespace CallCenter.Server;

public partial class StubState
{
    /// <summary>Seed key sipNumbers: numbers answered busy (486), unavailable (503) or ringing long.</summary>
    public List<StubSipNumber> SipNumbers { get; set; } = new();

    public List<StubSipRegistration> SipRegistrations { get; } = new();
    public List<StubSipCall> SipCalls { get; } = new();

    /// <summary>The line each user was last given; the Dialer gives it back when it closes but stays registered on it.</summary>
    public Dictionary<int, int> SipLastLineOfUser { get; } = new();
}
