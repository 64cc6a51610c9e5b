using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CaldeDor.Core.V2;

public sealed partial class FileLicenseStore
{
    internal static StoreRead Read(string path)
    {
        if (!File.Exists(path)) return new StoreRead(StoreReadStatus.Absent);
        try
        {
            // Unprotected with the same current-user DPAPI scope that Write uses; bytes that are not
            // strict UTF-8 or strict JSON count as corrupt, like a file that can't be unprotected.
            var envelope = new UTF8Encoding(false, true).GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser));
            using var parsed = StrictJson.Parse(envelope);
            return new StoreRead(StoreReadStatus.Present, envelope);
        }
        catch (Exception ex) when (ex is CryptographicException or DecoderFallbackException or JsonException or InvalidDataException)
        {
            return new StoreRead(StoreReadStatus.Corrupt);
        }
    }
}
