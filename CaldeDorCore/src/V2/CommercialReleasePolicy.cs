/*
 * Validates release configuration across three JSON documents. The first document maps key IDs to
 * PEM public keys. Each key must be one SubjectPublicKeyInfo block with no trailing bytes, and its
 * fingerprint is the hex SHA-256 of the key as re-exported. Every root must have a matching
 * fingerprint in the approval document, and its ID must not look like a test key. The activation
 * document must then carry fixed values. Both Ensure methods run this same validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CaldeDor.Core.Legacy;

namespace CaldeDor.Core.V2;

public static class CommercialReleasePolicy {
    public static IReadOnlyDictionary<string, string> ReadPublicRoots(string json) {
        using var document = StrictJson.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("V2_ROOTS_INVALID");
        var output = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in document.RootElement.EnumerateObject()) {
            // The whole name must be 1 to 128 letters, digits, dots, underscores or hyphens. \A
            // and \z anchor the match so that no extra character, not even a trailing newline, is
            // allowed.
            if (!Regex.IsMatch(property.Name, "\\A[A-Za-z0-9._-]{1,128}\\z")) throw new InvalidDataException("V2_KID_INVALID");
            // A JSON null yields null and becomes V2_ROOTS_INVALID. Other non-string values make
            // GetString throw instead.
            var pem = property.Value.GetString() ?? throw new InvalidDataException("V2_ROOTS_INVALID");
            // Called only to validate that the PEM parses. The fingerprint it returns is discarded
            // here.
            PublicKeyFingerprint(pem);
            // Dictionary.Add throws if a key ID repeats.
            output.Add(property.Name, pem);
        }
        // An object with no properties is rejected, so callers always get at least one root.
        return output.Count == 0 ? throw new InvalidDataException("V2_ROOTS_EMPTY") : output;
    }
    public static string PublicKeyFingerprint(string pem) {
        const string begin = "-----BEGIN PUBLIC KEY-----", end = "-----END PUBLIC KEY-----";
        var text = pem.Trim();
        if (!text.StartsWith(begin, StringComparison.Ordinal) || !text.EndsWith(end, StringComparison.Ordinal))
            throw new InvalidDataException("V2_PUBLIC_SPKI_REQUIRED");
        var body = text.Substring(begin.Length, text.Length - begin.Length - end.Length);
        // Rejects text holding more than one PEM block, such as two concatenated keys.
        if (body.Contains("-----")) throw new InvalidDataException("V2_SINGLE_PUBLIC_KEY_REQUIRED");
        var der = LegacyConvert.FromBase64String(body);
        using var key = LegacyEcdsa.Create();
        key.ImportSubjectPublicKeyInfo(der, out var consumed);
        // Requiring the importer to consume every decoded byte rejects DER that carries extra data
        // after the key structure.
        if (consumed != der.Length) throw new InvalidDataException("V2_P256_PUBLIC_KEY_REQUIRED");
        // Hashing the re-exported key rather than the input bytes makes the fingerprint depend
        // only on the key that was parsed.
        return LegacyConvert.ToHexString(LegacySha256.HashData(key.ExportSubjectPublicKeyInfo()));
    }
    public static void ValidateConfiguration(string rootsJson, string approvedJson, string activationJson) {
        var roots = ReadPublicRoots(rootsJson);
        using var approved = StrictJson.Parse(approvedJson);
        StrictJson.Fields(approved.RootElement, "format", "keys");
        if (approved.RootElement.GetProperty("format").GetString() != "CALDEDOR-APPROVED-RELEASE-ROOTS-V2") throw new InvalidDataException("V2_APPROVAL_FORMAT_INVALID");
        var keys = approved.RootElement.GetProperty("keys");
        if (keys.ValueKind != JsonValueKind.Object) throw new InvalidDataException("V2_APPROVAL_KEYS_INVALID");
        foreach (var entry in roots) {
            // Case-insensitive substring match. For example, a key ID "release-Test-2" fails here
            // even if it has been approved.
            if (Regex.IsMatch(entry.Key, "test|fixture|disposable|development|demo", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                throw new InvalidDataException("V2_TEST_ROOT_FORBIDDEN");
            // Fails when the approval lacks this key ID, holds a different fingerprint, or holds a
            // JSON null. Approval entries without a matching root are not checked.
            if (!keys.TryGetProperty(entry.Key, out var expected) || expected.GetString() != PublicKeyFingerprint(entry.Value))
                throw new InvalidDataException("V2_ROOT_NOT_REVIEWED");
        }
        using var activation = StrictJson.Parse(activationJson);
        StrictJson.Fields(activation.RootElement, "format", "api_base", "enrollment_protocol", "additional_profile_enrollment");
        // api_base must equal DesktopV2Client.ApiBase.AbsoluteUri character for character.
        // additional_profile_enrollment must be the JSON literal false, not a string or a missing
        // value.
        if (activation.RootElement.GetProperty("format").GetString() != "CALDEDOR-ACTIVATION-CONFIG-V2"
            || activation.RootElement.GetProperty("api_base").GetString() != DesktopV2Client.ApiBase.AbsoluteUri
            || activation.RootElement.GetProperty("enrollment_protocol").GetString() != "CaldeDor-Device-Enrollment-V2"
            || activation.RootElement.GetProperty("additional_profile_enrollment").ValueKind != JsonValueKind.False)
            throw new InvalidDataException("V2_ACTIVATION_CONFIG_INVALID");
    }
    /// <summary>
    /// Performs exactly the same checks as EnsureCommercialRelease.
    /// </summary>
    public static void EnsureAcceptanceCandidate(string rootsJson, string approvedJson, string activationJson) =>
        ValidateConfiguration(rootsJson, approvedJson, activationJson);
    public static void EnsureCommercialRelease(string rootsJson, string approvedJson, string activationJson) =>
        ValidateConfiguration(rootsJson, approvedJson, activationJson);
}
