/*
 * Checks a signed trial grant: Verify accepts it only when its device id and nonce equal the
 * expected ones, Remaining is 0 or 1, and the ECDSA signature verifies under the given public key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using CaldeDor.Core.Legacy;

namespace CaldeDor.Core;

public sealed record TrialState(string Hwid, int Count, DateTime FirstLaunchUtc);

public sealed record TrialGrant(string Hwid, string Nonce, int Remaining, string Signature)
{
    public bool Verify(string publicKeyPem, string expectedHwid, string expectedNonce)
    {
        if (Remaining is < 0 or > 1 || Hwid != expectedHwid || Nonce != expectedNonce) return false;
        try
        {
            var sig = LegacyConvert.FromBase64String(Signature);
            if (sig.Length != 64) return false;
            using var ecdsa = LegacyEcdsa.Create();
            ecdsa.ImportFromPem(publicKeyPem);
            // Changing this pipe-joined layout of tag, device id, nonce and count makes every
            // existing signature fail.
            var data = Encoding.UTF8.GetBytes($"CaldeDor-Trial-v1|{Hwid}|{Nonce}|{Remaining}");
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, LegacySignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch
        {
            // Bad base64, a bad PEM key or any other thrown error counts as a rejection.
            return false;
        }
    }

}
