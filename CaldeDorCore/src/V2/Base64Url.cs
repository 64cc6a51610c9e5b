/*
 * Converts bytes to and from unpadded URL-safe Base64. Decoding accepts only letters, digits, '-'
 * and '_', and rejects any text that does not re-encode to exactly the same string.
 */
using System.IO;
using System.Linq;
using CaldeDor.Core.Legacy;

namespace CaldeDor.Core.V2;

public static class Base64Url {
    public static string Encode(byte[] data) => LegacyConvert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static byte[] Decode(string value) {
        if (value.Length == 0 || value.Any(c => !(c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9') && c != '-' && c != '_'))
            throw new InvalidDataException("Invalid base64url.");
        // Restores the padding removed by Encode. For example, a 6-character value gets (4 - 2) %
        // 4 = 2 '=' characters, and an 8-character value gets none.
        var decoded = LegacyConvert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + new string('=', (4 - value.Length % 4) % 4));
        if (Encode(decoded) != value) throw new InvalidDataException("Noncanonical base64url.");
        return decoded;
    }
}
