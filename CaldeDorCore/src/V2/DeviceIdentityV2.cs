/*
 * Derives a version-2 device fingerprint from hardware signals read through
 * IDeviceFingerprintProvider. Signal values are normalized, deduplicated and sorted into
 * length-prefixed lines, and the lines are hashed with SHA-256. When no hardware value survives
 * normalization, the machine fallback value is used instead. A display username is taken from the
 * hash.
 */
namespace CaldeDor.Core.V2;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CaldeDor.Core.Legacy;
public interface IDeviceIdentity{int FingerprintVersion{get;}string FingerprintDigest{get;}bool IsAvailable{get;}string Username{get;}}
public sealed class DeviceIdentityV2:IDeviceIdentity
{
    public int FingerprintVersion=>2;
    public string FingerprintDigest{get;}
    public string Username{get;}
    public bool IsAvailable=>FingerprintDigest.Length==64;
    public DeviceIdentityV2(IDeviceFingerprintProvider provider){
        var signals=provider.ReadSignals();var lines=new StringBuilder("CaldeDor-Fingerprint-V2\n");var any=false;
        foreach(var signal in new[]{"uuid","board","bios","cpu"}){
            // Each signal kind contributes its normalized, non-empty, distinct values in ordinal
            // order, so read order does not change the digest.
            var values=(signals.TryGetValue(signal,out var read)?read:[]).Select(Normalize).Where(v=>v.Length>0).Distinct().OrderBy(x=>x,StringComparer.Ordinal);
            foreach(var value in values){lines.Append(signal).Append(':').Append(value.Length).Append(':').Append(value).Append('\n');any=true;}
        }
        // The fallback is used only when no hardware signal yielded a value.
        if(!any){var fallback=Normalize(provider.ReadMachineFallback());if(fallback.Length>0){lines.Append("machine-guid:").Append(fallback);any=true;}}
        FingerprintDigest=any?LegacyConvert.ToHexString(LegacySha256.HashData(Encoding.UTF8.GetBytes(lines.ToString()))):"";
        // Takes the first 24 hex digits in six groups of four, e.g. digest
        // "0123456789ABCDEF01234567…" gives "YZ-0123-4567-89AB-CDEF-0123-4567".
        Username=any?"YZ-"+string.Join("-",Enumerable.Range(0,6).Select(i=>FingerprintDigest.Substring(i*4,4))):"YZ-UNAVAILABLE";
    }
    /// <summary>
    /// Returns "" for blank input, known placeholder texts, or values whose letters and digits are
    /// all '0' or all 'F'. Otherwise it returns the NFKC-normalized, whitespace-collapsed,
    /// upper-cased text.
    /// </summary>
    public static string Normalize(string? value){if(value==null||string.IsNullOrWhiteSpace(value))return"";var text=string.Join(" ",value.Normalize(NormalizationForm.FormKC).Trim().Split(default(char[]),StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();if(text is"UNKNOWN"or"NONE"or"N/A"or"DEFAULT STRING"or"TO BE FILLED BY O.E.M."or"SYSTEM SERIAL NUMBER"or"NOT SPECIFIED")return"";var compact=new string([.. text.Where(char.IsLetterOrDigit)]);return compact.Length==0||compact.All(c=>c=='0')||compact.All(c=>c=='F')?"":text;}
}
