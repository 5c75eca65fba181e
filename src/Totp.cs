using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

public static class Totp
{
    /// <summary>
    /// Number of whole 30-second steps since the Unix epoch. Local times are converted to UTC
    /// first.
    /// </summary>
    public static long Counter(DateTime utc)
    {
        return (long)(utc.ToUniversalTime() - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds / 30;
    }
    public static string Code(byte[] secret, long counter, int digits = 6)
    {
        if (digits != 6 && digits != 8) throw new ArgumentException("OTP digit count");
        byte[] c = new byte[8];
        // Writes the counter as an 8-byte big-endian value.
        for (int i = 7; i >= 0; i--) { c[i] = (byte)(counter & 255); counter >>= 8; }
        byte[] digest;
        using (HMACSHA1 h = new HMACSHA1(secret)) digest = h.ComputeHash(c);
        // Dynamic truncation: the low nibble of the last byte picks 4 bytes, and the top bit is
        // masked so the value stays positive.
        int off = digest[digest.Length - 1] & 15;
        int binaryValue = ((digest[off] & 127) << 24) | (digest[off + 1] << 16) | (digest[off + 2] << 8) | digest[off + 3];
        int decimalValue = binaryValue % (digits == 6 ? 1000000 : 100000000);
        return decimalValue.ToString(digits == 6 ? "D6" : "D8");
    }
    /// <summary>
    /// Accepts only 6 digits within one 30-second step either side of now. Steps at or below last
    /// are refused, so a code cannot be reused. Returns the matched step for the caller to store.
    /// </summary>
    public static long? Verify(byte[] secret, string code, DateTime now, long last)
    {
        if (code == null || code.Length != 6 || code.Any(c => c < '0' || c > '9')) return null;
        long c0 = Counter(now);
        int drift = -1;
        for (; drift <= 1; drift++)
        {
            long candidate = c0 + drift;
            if (candidate <= last) continue;
            string p = Code(secret, candidate, 6);
            int bad = 0;
            // Compares every character, with no early exit.
            for (int i = 0; i < 6; i++) bad |= p[i] ^ code[i];
            if (bad == 0) return candidate;
        }
        return null;
    }
    public static string Base32(byte[] bytes)
    {
        const string a = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        int value = 0, bits = 0;
        StringBuilder sb = new StringBuilder();
        foreach (byte b in bytes)
        {
            value = (value << 8) | b; bits += 8;
            while (bits >= 5) { bits -= 5; sb.Append(a[(value >> bits) & 31]); }
        }
        // Pads the leftover bits with zeros into a final character. No '=' padding is added.
        if (bits > 0) sb.Append(a[(value << (5 - bits)) & 31]);
        return sb.ToString();
    }
}
