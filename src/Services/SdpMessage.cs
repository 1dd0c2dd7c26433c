using System.Text;

namespace CallCenter.Windows.Services;

/// <summary>
/// The part of an SDP body (RFC 4566) a one-stream audio call needs: address, port, payload formats
/// in order of preference, the direction and an SDES crypto key (RFC 4568). The SIP stand-in
/// compiles this file too.
/// </summary>
internal sealed class SdpMessage
{
    /// <summary>The one SRTP suite offered and taken (SrtpContext).</summary>
    public const string CryptoSuite = "AES_CM_128_HMAC_SHA1_80";

    public string Address { get; set; } = "127.0.0.1";
    public int Port { get; set; }
    public List<(int PayloadType, string Name, int ClockRate)> Formats { get; } = new();

    /// <summary>sendrecv, sendonly, recvonly or inactive.</summary>
    public string Direction { get; set; } = "sendrecv";

    /// <summary>The inline master key and salt of an AES_CM_128_HMAC_SHA1_80 crypto line; set, the profile is RTP/SAVP.</summary>
    public string? Crypto { get; set; }

    public override string ToString()
    {
        var sdp = new StringBuilder()
            .Append("v=0\r\n")
            .Append($"o=- {Environment.TickCount64} {Environment.TickCount64} IN IP4 {Address}\r\n")
            .Append("s=-\r\n")
            .Append($"c=IN IP4 {Address}\r\n")
            .Append("t=0 0\r\n")
            .Append($"m=audio {Port} {(Crypto is null ? "RTP/AVP" : "RTP/SAVP")} {string.Join(' ', Formats.Select(f => f.PayloadType))}\r\n");
        foreach (var (payloadType, name, clockRate) in Formats)
            sdp.Append($"a=rtpmap:{payloadType} {name}/{clockRate}\r\n");
        if (Crypto is not null) sdp.Append($"a=crypto:1 {CryptoSuite} inline:{Crypto}\r\n");
        return sdp.Append("a=ptime:20\r\n").Append($"a={Direction}\r\n").ToString();
    }

    /// <summary>Parses the session address and the first audio stream; static payload types 0, 8 and 9 need no rtpmap.</summary>
    public static SdpMessage Parse(string body)
    {
        var sdp = new SdpMessage();
        var rtpmap = new Dictionary<int, (string, int)>
        {
            [0] = ("PCMU", 8000), [8] = ("PCMA", 8000), [9] = ("G722", 8000)
        };
        var order = new List<int>();
        foreach (var line in body.Split('\n').Select(l => l.Trim()))
        {
            if (line.StartsWith("c=IN IP4 ")) sdp.Address = line[9..].Trim();
            else if (line.StartsWith("m=audio "))
            {
                var parts = line[8..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
                sdp.Port = int.Parse(parts[0]);
                order.AddRange(parts.Skip(2).Select(int.Parse));
            }
            else if (line.StartsWith("a=rtpmap:"))
            {
                var parts = line[9..].Split(' ', 2);
                var codec = parts[1].Split('/');
                rtpmap[int.Parse(parts[0])] = (codec[0], int.Parse(codec[1]));
            }
            else if (line.StartsWith("a=crypto:") && line.Split(' ') is [_, CryptoSuite, var key, ..] && key.StartsWith("inline:"))
                sdp.Crypto = key[7..].Split('|')[0];
            else if (line is "a=sendrecv" or "a=sendonly" or "a=recvonly" or "a=inactive")
                sdp.Direction = line[2..];
        }
        foreach (var pt in order.Where(rtpmap.ContainsKey))
            sdp.Formats.Add((pt, rtpmap[pt].Item1, rtpmap[pt].Item2));
        return sdp;
    }

    /// <summary>The direction that answers an offered one: sendonly is answered recvonly and the reverse.</summary>
    public static string AnswerDirection(string offered) => offered switch
    {
        "sendonly" => "recvonly",
        "recvonly" => "sendonly",
        _ => offered
    };
}
