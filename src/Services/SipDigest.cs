using System.Security.Cryptography;
using System.Text;

namespace CallCenter.Windows.Services;

/// <summary>
/// HTTP digest authentication as SIP uses it (RFC 2617, MD5, qop "auth" or none). The SIP
/// stand-in compiles this file too, to check what clients send.
/// </summary>
internal static class SipDigest
{
    /// <summary>The key=value pairs of a "Digest ..." header value, quotes removed.</summary>
    public static Dictionary<string, string> ParseParameters(string header)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var text = header.Trim();
        // This drops the scheme word, which is six characters, before the key=value pairs.
        if (text.StartsWith("Digest", StringComparison.OrdinalIgnoreCase)) text = text[6..];
        var i = 0;
        while (i < text.Length)
        {
            var eq = text.IndexOf('=', i);
            if (eq < 0) break;
            // Trimming removes the space and the comma left over from the previous pair.
            var key = text[i..eq].Trim(' ', ',');
            i = eq + 1;
            string value;
            if (i < text.Length && text[i] == '"')
            {
                var close = text.IndexOf('"', i + 1);
                value = text[(i + 1)..close];
                i = close + 1;
            }
            else
            {
                var comma = text.IndexOf(',', i);
                value = (comma < 0 ? text[i..] : text[i..comma]).Trim();
                i = comma < 0 ? text.Length : comma;
            }
            // A key that appears twice keeps its last value.
            result[key] = value;
            // This steps past the comma, or past the character after a closing quote.
            i++;
        }
        return result;
    }

    /// <summary>The request digest: MD5(HA1:nonce:nc:cnonce:qop:HA2), or MD5(HA1:nonce:HA2) without qop.</summary>
    public static string Response(string user, string realm, string password, string method, string uri,
        string nonce, string? qop, string? nc, string? cnonce)
    {
        var ha1 = Md5($"{user}:{realm}:{password}");
        var ha2 = Md5($"{method}:{uri}");
        // Without qop this is the older form, which uses no nc or cnonce.
        return string.IsNullOrEmpty(qop) ? Md5($"{ha1}:{nonce}:{ha2}") : Md5($"{ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");
    }

    /// <summary>The Authorization value answering a WWW-Authenticate or Proxy-Authenticate challenge.</summary>
    public static string Authorize(string challenge, string user, string password, string method, string uri)
    {
        var p = ParseParameters(challenge);
        var realm = p.GetValueOrDefault("realm", "");
        var nonce = p.GetValueOrDefault("nonce", "");
        // Only "auth" is taken from an offered list such as "auth,auth-int". Any other offer means
        // no qop.
        var qop = p.TryGetValue("qop", out var offered) && offered.Split(',').Any(q => q.Trim() == "auth") ? "auth" : null;
        // Each challenge is answered once, with a fresh cnonce, so the nonce count stays at 1.
        const string nc = "00000001";
        // Eight random bytes give 16 lower-case hex characters.
        var cnonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        var response = Response(user, realm, password, method, uri, nonce, qop, nc, cnonce);
        var value = $"Digest username=\"{user}\", realm=\"{realm}\", nonce=\"{nonce}\", uri=\"{uri}\", response=\"{response}\", algorithm=MD5";
        if (p.TryGetValue("opaque", out var opaque)) value += $", opaque=\"{opaque}\"";
        // qop and nc are sent unquoted and cnonce is quoted. They are sent only when qop was
        // chosen.
        return qop is null ? value : value + $", qop={qop}, nc={nc}, cnonce=\"{cnonce}\"";
    }

    /// <summary>Whether an Authorization value carries the right digest for this password and method.</summary>
    public static bool Verify(string authorization, string password, string method)
    {
        var p = ParseParameters(authorization);
        // Everything except the password and method comes from the Authorization value itself.
        var expected = Response(p.GetValueOrDefault("username", ""), p.GetValueOrDefault("realm", ""), password, method,
            p.GetValueOrDefault("uri", ""), p.GetValueOrDefault("nonce", ""), p.GetValueOrDefault("qop"),
            p.GetValueOrDefault("nc"), p.GetValueOrDefault("cnonce"));
        // The comparison ignores case, although Md5 always produces lower-case hex.
        return string.Equals(expected, p.GetValueOrDefault("response"), StringComparison.OrdinalIgnoreCase);
    }

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
