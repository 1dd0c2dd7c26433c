// Stand-in back end: the SIP server stand-in's records: numbers the seed gives a fixed fate,
// registrations of lines and the calls it carries.
using System.Net.Sockets;
using CallCenter.Windows.Services;

namespace CallCenter.Server;

/// <summary>A dialled number the seed marks: refused with ResponseCode (on Channels only, when given), or ringing RingMs before the answer.</summary>
public class StubSipNumber
{
    public string Number { get; set; } = string.Empty;
    public int? ResponseCode { get; set; }
    public List<int>? Channels { get; set; }
    public int? RingMs { get; set; }
}

/// <summary>A line's binding: where its client is reached (the flow its REGISTER came on).</summary>
public class StubSipRegistration
{
    public int LineId { get; set; }
    public string Contact { get; set; } = string.Empty;
    public string Transport { get; set; } = "UDP";
    public DateTime ExpiresAt { get; set; }
    internal SipServerFlow Flow { get; set; } = null!;
}

/// <summary>A call through the SIP stand-in, placed by an agent (Outbound) or rung to one (Inbound).</summary>
public class StubSipCall
{
    public int Id { get; set; }
    public string CallId { get; set; } = string.Empty;
    public int LineId { get; set; }
    public string Direction { get; set; } = "Outbound";
    public string Number { get; set; } = string.Empty;

    /// <summary>Ringing, Answered, Refused, Cancelled, Ended or Transferred.</summary>
    public string State { get; set; } = "Ringing";
    public int? ResponseCode { get; set; }
    public string Digits { get; set; } = string.Empty;
    public string? TransferTarget { get; set; }
    public bool HeldByAgent { get; set; }
    public string? Codec { get; set; }

    /// <summary>The agent offered SRTP; the answer took its key, so the echo decrypts on its side.</summary>
    public bool Srtp { get; set; }
    public int EchoedPackets { get; set; }

    /// <summary>The transport of the agent's flow: UDP, TCP, TLS or WSS.</summary>
    public string Transport => Flow.Transport;

    internal SipServerFlow Flow { get; set; } = null!;
    internal SipMessage Invite { get; set; } = null!;
    internal string LocalTag { get; } = SipMessage.NewTag();
    internal string LocalHeader { get; set; } = string.Empty;
    internal string RemoteHeader { get; set; } = string.Empty;
    internal string RemoteTarget { get; set; } = string.Empty;
    internal int LocalCSeq { get; set; }
    internal Socket? Rtp { get; set; }
    internal string? CryptoKey { get; set; }
}
