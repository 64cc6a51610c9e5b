/*
 * Tests the offline building blocks: the hardware-derived device identity, the clock-driven
 * pending-purchase store, Persian page ordinals, per-product game keys and canonical JSON. It also
 * covers the strict parsers for activation codes, Base64Url, SKUs and the legacy helpers.
 */
using System.Security.Cryptography;
using System.Text.Json;
using CaldeDor.Core.Legacy;
using CaldeDor.Core.V2;

namespace CaldeDor.Core.Tests;

public class LocalTests
{
    [Fact]
    public void The_device_identity_digests_real_hardware_signals_only()
    {
        // The two digests can match only if the uuid, cpu and bios values given here are all
        // dropped and board values are compared regardless of order, case and surrounding spaces.
        var board = new DeviceIdentityV2(new Signals(new() { ["uuid"] = ["To Be Filled By O.E.M.", "00000000-0000-0000-0000-000000000000"], ["board"] = ["B1", "a2"], ["cpu"] = ["FFFFFFFF"] }));
        var reordered = new DeviceIdentityV2(new Signals(new() { ["board"] = [" A2 ", "B1"], ["bios"] = ["Default string"] }));
        // With no usable signal, the digest falls back to the machine GUID, uppercased, as the
        // preimage asserted below shows.
        var fallback = new DeviceIdentityV2(new Signals(new() { ["uuid"] = ["None"] }, "guid-1"));
        // No signals and a blank fallback leave the device unavailable.
        var unavailable = new DeviceIdentityV2(new Signals(new(), " "));

        Assert.True(board.IsAvailable);
        Assert.Equal(board.FingerprintDigest, reordered.FingerprintDigest);
        Assert.Equal(LegacyConvert.ToHexString(SHA256.HashData("CaldeDor-Fingerprint-V2\nmachine-guid:GUID-1"u8.ToArray())), fallback.FingerprintDigest);
        // The username is YZ- followed by six groups of four hex digits; the first two groups are
        // the digest's first eight characters.
        Assert.Matches("^YZ-([0-9A-F]{4}-){5}[0-9A-F]{4}$", board.Username);
        Assert.StartsWith("YZ-" + board.FingerprintDigest[..4] + "-" + board.FingerprintDigest[4..8], board.Username);
        Assert.False(unavailable.IsAvailable);
        Assert.Equal("YZ-UNAVAILABLE", unavailable.Username);
    }

    [Fact]
    public void A_remembered_purchase_lasts_seven_days_and_never_from_the_future()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var now = DateTimeOffset.UnixEpoch;
        // The clock lambda reads the captured now, so moving now moves the store's time.
        var store = new FileActivationIntentStore(root, () => now);
        var product = new Product(2);
        try
        {
            store.MarkPending(product);
            now += TimeSpan.FromDays(6);
            Assert.True(store.IsPending(product));
            // Exactly seven days after marking, the intent has lapsed, and the check also deletes
            // its file.
            now += TimeSpan.FromDays(1);
            Assert.False(store.IsPending(product));
            Assert.Empty(Directory.GetFiles(root));

            store.MarkPending(product);
            // A mark dated an hour ahead of the clock is refused and removed as well.
            now -= TimeSpan.FromHours(1);
            Assert.False(store.IsPending(product));
            Assert.Empty(Directory.GetFiles(root));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void Persian_page_numbers_are_spelt_and_read_back()
    {
        // Ordinals run from 1 to 999; the 30th has a zero-width non-joiner (U+200C) between its
        // two parts.
        Assert.Equal(["پنجم", "سی\u200Cام", "چهل و پنجم", "بیست و یکم", "صدم", "صد و یکم", "نهصد و نود و نهم"],
            new[] { 5, 30, 45, 21, 100, 101, 999 }.Select(PersianPageNumber.FromNumber));
        Assert.Throws<ArgumentOutOfRangeException>(() => PersianPageNumber.FromNumber(1000));

        // The helper maps a failed TryGetNumber to -1. Titles may carry ordinal words, cardinal
        // words or Persian digits; 1000 is out of range.
        int Page(string title) => PersianPageNumber.TryGetNumber(title, out var page) ? page : -1;
        Assert.Equal(121, Page("صفحه صد و بیست و یکم کتاب ریاضی"));
        Assert.Equal(12, Page("صفحه ۱۲ کتاب"));
        Assert.Equal(81, Page("صفحه هشتاد و یک کتاب"));
        Assert.Equal(119, Page("صفحه صد و نوزده کتاب"));
        Assert.Equal(-1, Page("فهرست کتاب"));
        Assert.Equal(-1, Page("صفحه هزار کتاب"));
    }

    [Fact]
    public void Game_keys_are_derived_for_standalone_products_only()
    {
        // A random 32-byte master; a grade product is refused, and so is a master cut to 16 bytes.
        var master = RandomNumberGenerator.GetBytes(32);

        Assert.Throws<ArgumentException>(() => ProductGameKey.Derive(master, new Product(4)));
        Assert.Throws<ArgumentException>(() => ProductGameKey.Derive(master[..16], new Product("CALDEDOR-S-NUMBER-BUILDER")));
        // Different standalone SKUs derive different keys from the same master.
        Assert.NotEqual(ProductGameKey.Derive(master, new Product("CALDEDOR-S-NUMBER-BUILDER")), ProductGameKey.Derive(master, new Product("CALDEDOR-S-BUNDLE-BUILDER")));
    }

    [Fact]
    public void Canonical_json_sorts_keys_ordinally_and_refuses_what_it_cannot_sign()
    {
        string Canonical(string json) { using var document = JsonDocument.Parse(json); return CanonicalJson.Serialize(document.RootElement); }

        // Ordinal order puts "B" (0x42) before "_" (0x5F) before "a" (0x61); arrays keep their
        // order and whitespace is dropped.
        Assert.Equal("{\"B\":[2,1],\"_\":null,\"a\":{\"c\":\"\\n\",\"d\":true}}", Canonical("{ \"a\": {\"d\": true, \"c\": \"\\n\"}, \"_\": null, \"B\": [2, 1] }"));
        // A duplicate key, a fractional number and a lone surrogate are each refused.
        Assert.Throws<InvalidDataException>(() => StrictJson.Parse("{\"a\":1,\"a\":2}"));
        Assert.Throws<InvalidDataException>(() => Canonical("{\"a\":1.5}"));
        Assert.Throws<InvalidOperationException>(() => Canonical("\"\\ud800\""));
    }

    [Fact]
    public void Codes_encodings_and_skus_accept_only_their_canonical_forms()
    {
        Assert.Equal("YZ2-ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345-6789", ActivationCode.Normalize("yz2 abcd efgh-jkmn pqrstvwx yz01 2345 6789"));
        Assert.Throws<ArgumentException>(() => ActivationCode.Normalize("YZ3-ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345-6789"));
        Assert.Throws<ArgumentException>(() => ActivationCode.Normalize("YZ2-ABCD-EFGH-JKMN-PQRS-TVWX-YZ01-2345-678I"));

        Assert.Equal(new byte[] { 0xfb, 0xff }, Base64Url.Decode("-_8"));
        // The 18 bits of "-_8" leave two zero bits after the sixteen used; "-_9" leaves 01, a
        // non-canonical tail, and is refused, as is any padding.
        Assert.Throws<InvalidDataException>(() => Base64Url.Decode("-_9"));
        Assert.Throws<InvalidDataException>(() => Base64Url.Decode("-_8="));

        Assert.Equal((PlanGrade.Grade4, false), ((PlanGrade)new Product("CALDEDOR-G4").Grade, new Product("CALDEDOR-G4").IsStandalone));
        Assert.True(new Product("CALDEDOR-S-NUMBER-BUILDER").IsStandalone);
        // SKUs are case-sensitive, and CALDEDOR-G7 is refused.
        Assert.Throws<ArgumentException>(() => new Product("caldedor-g4"));
        Assert.Throws<ArgumentException>(() => new Product("CALDEDOR-G7"));

        Assert.Throws<FormatException>(() => LegacyConvert.FromHexString("ABC"));
        Assert.Throws<CryptographicException>(() => LegacyPbkdf2.Pbkdf2([1], new byte[16], 1000, HashAlgorithmName.SHA1, 32));
    }
}
