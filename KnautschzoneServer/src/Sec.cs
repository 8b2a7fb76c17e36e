using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Knautschzone.Server;

/// <summary>
/// Small security helpers shared by the game server and the master server.
/// </summary>
internal static class Sec
{
    /// <summary>Text form of an address; an IPv4-mapped IPv6 address becomes plain IPv4.</summary>
    public static string Ip(IPAddress a) => (a.IsIPv4MappedToIPv6 ? a.MapToIPv4() : a).ToString();

    /// <summary>Removes control and formatting characters, trims and cuts to maxChars. Null gives "".</summary>
    public static string Clean(string? text, int maxChars)
    {
        if (text is null) return "";
        var s = new string(text.Where(c => !char.IsControl(c) && char.GetUnicodeCategory(c) != UnicodeCategory.Format).ToArray()).Trim();
        return s.Length > maxChars ? s[..maxChars] : s;
    }

    /// <summary>Compares in constant time, so the time taken tells nothing about where the texts differ.</summary>
    public static bool SameText(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    /// <summary>Lowercase hex HMAC-SHA256 over the nonce, keyed with the UTF-8 password; the client computes the same.</summary>
    public static string PasswordProof(string password, byte[] nonce) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(password), nonce)).ToLowerInvariant();

    public static string Sha256Hex(string text) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
