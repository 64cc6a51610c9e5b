/*
 * Thin static wrappers over .NET encoding and cryptography calls: hex and Base64 conversion,
 * SHA-256, HMAC-SHA-256, random bytes, ECDSA creation, PBKDF2 limited to SHA-256, buffer zeroing
 * and constant-time comparison. Each wrapper creates and disposes its own algorithm object per
 * call, so nothing is shared between calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace CaldeDor.Core.Legacy;

public static class LegacyConvert
{
    /// <summary>
    /// Produces uppercase hex with no separators: {0x0A, 0xFF} becomes "0A-FF" from BitConverter,
    /// then "0AFF" once the dashes are removed.
    /// </summary>
    public static string ToHexString(byte[] bytes)
        => BitConverter.ToString(bytes).Replace("-", "");

    public static byte[] FromHexString(string hex)
    {
        if (hex.Length % 2 != 0) throw new FormatException("Invalid hex length.");
        // Every character is checked before parsing, so digits of either case pass and anything
        // else throws FormatException; an empty string passes both checks and yields an empty
        // array.
        if (hex.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F'))) throw new FormatException("Invalid hex character.");
        var bytes = new byte[hex.Length / 2];
        for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i*2, 2), 16);
        return bytes;
    }

    public static string ToBase64String(byte[] bytes) => Convert.ToBase64String(bytes);
    public static byte[] FromBase64String(string value) => Convert.FromBase64String(value);
}
public static class LegacySha256
{
    public static byte[] HashData(byte[] data)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(data);
    }
}
public static class LegacyHmacSha256
{
    public static byte[] HashData(byte[] key, byte[] data)
    {
        using var hmac = new HMACSHA256(key);
        return hmac.ComputeHash(data);
    }
}
public static class LegacyRandom
{
    public static byte[] GetBytes(int length)
    {
        var data = new byte[length];
        using var random = RandomNumberGenerator.Create();
        random.GetBytes(data);
        return data;
    }
}
public static class LegacyEcdsa
{
    public static ECDsa Create() => ECDsa.Create();
}
public static class LegacySignatureFormat
{
    public const DSASignatureFormat IeeeP1363FixedFieldConcatenation = DSASignatureFormat.IeeeP1363FixedFieldConcatenation;
}
public static class LegacyPbkdf2
{
    public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName algorithm, int length)
    {
        // Any algorithm other than SHA-256 is refused before derivation starts.
        if (algorithm != HashAlgorithmName.SHA256) throw new CryptographicException("SHA256 required.");
        using var derive = new Rfc2898DeriveBytes(password, salt, iterations, algorithm);
        return derive.GetBytes(length);
    }
}
public static class LegacyCryptoOperations
{
    public static void ZeroMemory(Span<byte> bytes)
        => bytes.Clear();

    public static bool FixedTimeEquals(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        // Unequal lengths return at once; for equal lengths, every byte pair is XORed into diff,
        // so the loop does not stop at the first difference.
        if (left.Length != right.Length) return false;
        var diff = 0;
        for (var i = 0; i < left.Length; i++) diff |= left[i] ^ right[i];
        return diff == 0;
    }
}
