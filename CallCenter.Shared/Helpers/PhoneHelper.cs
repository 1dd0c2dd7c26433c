using System.Text;

namespace CallCenter.Shared.Helpers;

public static class PhoneHelper
{
    /// <summary>
    /// Keeps what a dialled number may hold: digits, '*', '#', and a '+' only as the first
    /// character. For example " +90 (555) 12-34*#" gives "+905551234*#".
    /// </summary>
    public static string Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;
        var sb = new StringBuilder(value.Length);
        foreach (var c in value)
        {
            if (char.IsAsciiDigit(c) || c == '*' || c == '#' || (c == '+' && sb.Length == 0))
                sb.Append(c);
        }
        return sb.ToString();
    }
}
