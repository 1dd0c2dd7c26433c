using System.Net.WebSockets;
using System.Text;

namespace CallCenter.Windows.Services;

/// <summary>
/// A SIP request or response (RFC 3261): start line, headers in their order, text body. Header
/// names match case-insensitively and in their compact forms. The SIP stand-in compiles this file
/// too.
/// </summary>
internal sealed class SipMessage
{
    private static readonly Dictionary<string, string> CompactNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["i"] = "Call-ID", ["m"] = "Contact", ["l"] = "Content-Length", ["c"] = "Content-Type",
        ["f"] = "From", ["t"] = "To", ["v"] = "Via", ["k"] = "Supported", ["o"] = "Event"
    };

    public string? Method { get; private init; }
    public string? RequestUri { get; private init; }
    public int StatusCode { get; private init; }
    public string? ReasonPhrase { get; private init; }
    public List<KeyValuePair<string, string>> Headers { get; } = new();
    public string Body { get; set; } = "";

    public bool IsRequest => Method is not null;

    /// <summary>Code and reason of a response, e.g. "486 Busy Here".</summary>
    public string Status => $"{StatusCode} {ReasonPhrase}";

    public string CallId => this["Call-ID"] ?? "";
    public int CSeq => int.TryParse(this["CSeq"]?.Split(' ')[0], out var n) ? n : 0;
    public string CSeqMethod => this["CSeq"]?.Split(' ', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "";

    /// <summary>The first value of a header; setting replaces every value (null removes it).</summary>
    public string? this[string name]
    {
        get => Headers.FirstOrDefault(h => Same(h.Key, name)).Value;
        set
        {
            Headers.RemoveAll(h => Same(h.Key, name));
            if (value is not null) Headers.Add(new(name, value));
        }
    }

    public IEnumerable<string> GetAll(string name) => Headers.Where(h => Same(h.Key, name)).Select(h => h.Value);

    public void Add(string name, string value) => Headers.Add(new(name, value));

    public static SipMessage Request(string method, string uri) => new() { Method = method, RequestUri = uri };

    /// <summary>The CANCEL of this pending INVITE: its Via, From, To, Call-ID and CSeq number.</summary>
    public SipMessage CreateCancel()
    {
        var cancel = Request("CANCEL", RequestUri!);
        foreach (var name in new[] { "Via", "From", "To", "Call-ID", "Max-Forwards" })
            cancel[name] = this[name];
        cancel["CSeq"] = $"{CSeq} CANCEL";
        return cancel;
    }

    /// <summary>The ACK of a final response of 300 or more to this INVITE (the To of the response).</summary>
    public SipMessage CreateErrorAck(SipMessage response)
    {
        var ack = Request("ACK", RequestUri!);
        foreach (var name in new[] { "Via", "From", "Call-ID", "Max-Forwards", "Proxy-Authorization", "Authorization" })
            ack[name] = this[name];
        ack["To"] = response["To"];
        ack["CSeq"] = $"{CSeq} ACK";
        return ack;
    }

    /// <summary>A response carrying the request's Via, From, To, Call-ID and CSeq.</summary>
    public SipMessage CreateResponse(int code, string reason)
    {
        var response = new SipMessage { StatusCode = code, ReasonPhrase = reason };
        foreach (var via in GetAll("Via")) response.Add("Via", via);
        foreach (var name in new[] { "From", "To", "Call-ID", "CSeq" })
            response[name] = this[name];
        return response;
    }

    public byte[] ToBytes()
    {
        var text = new StringBuilder();
        text.Append(IsRequest ? $"{Method} {RequestUri} SIP/2.0" : $"SIP/2.0 {StatusCode} {ReasonPhrase}").Append("\r\n");
        foreach (var (name, value) in Headers.Where(h => !Same(h.Key, "Content-Length")))
            text.Append(name).Append(": ").Append(value).Append("\r\n");
        var body = Encoding.UTF8.GetBytes(Body);
        text.Append("Content-Length: ").Append(body.Length).Append("\r\n\r\n");
        return [.. Encoding.UTF8.GetBytes(text.ToString()), .. body];
    }

    public override string ToString() => Encoding.UTF8.GetString(ToBytes());

    /// <summary>Parses one message; null when the start line is not SIP.</summary>
    public static SipMessage? Parse(ReadOnlySpan<byte> data)
    {
        var text = Encoding.UTF8.GetString(data);
        var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var head = headerEnd < 0 ? text : text[..headerEnd];
        var lines = head.Split("\r\n");
        var start = lines[0].Split(' ', 3);
        if (start.Length < 3) return null;

        SipMessage message;
        if (start[0] == "SIP/2.0" && int.TryParse(start[1], out var code))
            message = new SipMessage { StatusCode = code, ReasonPhrase = start[2] };
        else if (start[2] == "SIP/2.0")
            message = new SipMessage { Method = start[0], RequestUri = start[1] };
        else
            return null;

        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            message.Add(CompactNames.GetValueOrDefault(name, name), line[(colon + 1)..].Trim());
        }
        if (headerEnd >= 0)
        {
            var body = Encoding.UTF8.GetBytes(text[(headerEnd + 4)..]);
            var length = int.TryParse(message["Content-Length"], out var l) ? Math.Min(l, body.Length) : body.Length;
            message.Body = Encoding.UTF8.GetString(body, 0, length);
        }
        return message;
    }

    /// <summary>Reads one message from a stream transport (TCP), framed by Content-Length; null at its end.</summary>
    public static async Task<SipMessage?> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        var head = new List<byte>();
        var one = new byte[1];
        while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
        {
            if (await stream.ReadAsync(one, cancellationToken) == 0) return null;
            if (head.Count == 0 && (one[0] == '\r' || one[0] == '\n')) continue; // keep-alive line feeds
            head.Add(one[0]);
        }
        var message = Parse(head.ToArray());
        if (message is null) return null;
        if (int.TryParse(message["Content-Length"], out var length) && length > 0)
        {
            var body = new byte[length];
            await stream.ReadExactlyAsync(body, cancellationToken);
            message.Body = Encoding.UTF8.GetString(body);
        }
        return message;
    }

    /// <summary>Reads one message from a WebSocket transport (one message a WebSocket message); null once it closes.</summary>
    public static async Task<SipMessage?> ReadAsync(WebSocket socket, CancellationToken cancellationToken)
    {
        var buffer = new byte[65535];
        while (true)
        {
            var count = 0;
            ValueWebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer.AsMemory(count), cancellationToken);
                count += result.Count;
            } while (!result.EndOfMessage && count < buffer.Length);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            if (Parse(buffer.AsSpan(0, count)) is { } message) return message;
        }
    }

    /// <summary>A parameter of a header value, e.g. Param("&lt;sip:a@b&gt;;tag=x", "tag") is "x".</summary>
    public static string? Param(string? headerValue, string name)
    {
        if (headerValue is null) return null;
        var afterUri = headerValue.LastIndexOf('>') is var gt and >= 0 ? headerValue[(gt + 1)..] : headerValue;
        foreach (var part in afterUri.Split(';').Skip(1))
        {
            var pair = part.Split('=', 2);
            if (Same(pair[0].Trim(), name)) return pair.Length > 1 ? pair[1].Trim() : "";
        }
        return null;
    }

    /// <summary>The URI of a name-addr or addr-spec header value, e.g. "sip:a@b" of "\"A\" &lt;sip:a@b&gt;;tag=x".</summary>
    public static string UriOf(string? headerValue)
    {
        if (string.IsNullOrEmpty(headerValue)) return "";
        var lt = headerValue.IndexOf('<');
        if (lt >= 0) return headerValue[(lt + 1)..headerValue.IndexOf('>', lt)];
        return headerValue.Split(';')[0].Trim();
    }

    /// <summary>The quoted display name of a name-addr, or "".</summary>
    public static string DisplayNameOf(string? headerValue)
    {
        if (string.IsNullOrEmpty(headerValue) || !headerValue.TrimStart().StartsWith('"')) return "";
        var start = headerValue.IndexOf('"') + 1;
        return headerValue[start..headerValue.IndexOf('"', start)];
    }

    /// <summary>The user part of a SIP URI, e.g. "1001" of "sip:1001@host:5060".</summary>
    public static string UserOf(string uri)
    {
        var bare = uri.StartsWith("sips:") ? uri[5..] : uri.StartsWith("sip:") ? uri[4..] : uri;
        var at = bare.IndexOf('@');
        return at >= 0 ? bare[..at] : "";
    }

    public static string NewTag() => Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();

    /// <summary>A Via branch with the RFC 3261 magic cookie.</summary>
    public static string NewBranch() => "z9hG4bK" + NewTag();

    private static bool Same(string a, string b) =>
        string.Equals(CompactNames.GetValueOrDefault(a, a), CompactNames.GetValueOrDefault(b, b), StringComparison.OrdinalIgnoreCase);
}
