/*
 * Manages one persisted, non-exportable ECDSA P-256 CNG signing key per key name, used to sign
 * device challenges. The constructor serializes access per user and key through a session-local
 * mutex, then chooses the key storage provider: a provider recorded in the current user's registry
 * wins, otherwise an existing software key, otherwise a TPM key if allowed, otherwise a new
 * software key. The chosen provider is then written back so later opens reuse it. ExportPublicKey
 * and SignChallenge both wrap the held key for each call.
 */
namespace CaldeDor.Core.V2;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using CaldeDor.Core.Legacy;
public interface IDeviceKeyStore:IDisposable{byte[] ExportPublicKey();byte[] SignChallenge(string challengeId,string nonce,IDeviceIdentity identity);string Assurance{get;}}
public interface IDeviceProofKey:IDisposable{byte[] ExportPublicKey();byte[] SignChallenge(string challengeId,string nonce,IDeviceIdentity identity);}
public sealed class CngDeviceKeyStore:IDeviceKeyStore,IDeviceProofKey
{
    public const string SharedKeyName="FENNENEX.CaldeDor.DeviceAuth.V2";
    public const string ProviderRegistryPath="Software\\FENNENEX\\CaldeDor\\DeviceKeysV2";
    private static readonly CngProvider Platform=new("Microsoft Platform Crypto Provider");
    private readonly CngKey _key;
    public string Assurance{get;}
    /// <summary>
    /// Hex of the SHA-256 of the UTF-8 name, used both as the registry value name and inside the
    /// mutex name.
    /// </summary>
    public static string ProviderValueName(string keyName)=>LegacyConvert.ToHexString(LegacySha256.HashData(Encoding.UTF8.GetBytes(keyName)));
    public CngDeviceKeyStore(string keyName=SharedKeyName,bool preferTpm=true)
    {
        using var identity=WindowsIdentity.GetCurrent();
        // The user SID is part of the hashed input, so different users holding the same key name
        // wait on different mutexes.
        var mutexName="Local\\CaldeDor-DeviceKey-V2-"+ProviderValueName(identity.User?.Value+"|"+keyName);
        using var mutex=new Mutex(false,mutexName);
        // An abandoned mutex is still acquired by this wait, so it counts as owned and setup goes
        // on.
        bool owned;try{owned=mutex.WaitOne(TimeSpan.FromSeconds(15));}catch(AbandonedMutexException){owned=true;}
        if(!owned)throw new IOException("Device key is busy.");
        try{
            using var registry=Registry.CurrentUser.CreateSubKey(ProviderRegistryPath);
            var valueName=ProviderValueName(keyName);
            var recorded=registry.GetValue(valueName) as string;
            if(recorded!=null){
                // A recorded provider is opened directly with no fallback, so a key missing from
                // that provider makes construction fail.
                var provider=recorded switch{"TPM"=>Platform,"SOFTWARE"=>CngProvider.MicrosoftSoftwareKeyStorageProvider,_=>throw new InvalidDataException("Unknown persisted key provider.")};
                _key=CngKey.Open(keyName,provider);Assurance=recorded;return;
            }
            if(CngKey.Exists(keyName,CngProvider.MicrosoftSoftwareKeyStorageProvider)){
                _key=CngKey.Open(keyName,CngProvider.MicrosoftSoftwareKeyStorageProvider);Assurance="SOFTWARE";
            } else {
                CngKey? tpm=null;
                // Any CryptographicException from the TPM provider is swallowed, leaving tpm null
                // so a software key is created instead.
                if(preferTpm)try{tpm=CngKey.Exists(keyName,Platform)?CngKey.Open(keyName,Platform):Create(keyName,Platform);}catch(CryptographicException){}
                _key=tpm??Create(keyName,CngProvider.MicrosoftSoftwareKeyStorageProvider);
                Assurance=tpm==null?"SOFTWARE":"TPM";
            }
            // If recording the provider fails, the open handle is released before the exception
            // propagates, so no half-built instance escapes.
            try{registry.SetValue(valueName,Assurance,RegistryValueKind.String);registry.Flush();}
            catch{_key.Dispose();throw;}
        }finally{mutex.ReleaseMutex();}
    }
    /// <summary>
    /// If creation fails because the named key already exists in that provider, the existing key is
    /// opened instead.
    /// </summary>
    private static CngKey Create(string name,CngProvider provider){try{return CngKey.Create(CngAlgorithm.ECDsaP256,name,new CngKeyCreationParameters{Provider=provider,ExportPolicy=CngExportPolicies.None,KeyUsage=CngKeyUsages.Signing,KeyCreationOptions=CngKeyCreationOptions.None});}catch(CryptographicException) when(CngKey.Exists(name,provider)){return CngKey.Open(name,provider);}}
    public byte[] ExportPublicKey(){using var ecdsa=new ECDsaCng(_key);return ecdsa.ExportSubjectPublicKeyInfo();}
    /// <summary>
    /// Rejects an unavailable identity, an id outside 1–128 chars or a nonce outside 32–512 chars.
    /// The payload is canonicalized, prefixed with a fixed domain line and signed as raw r||s,
    /// which is 64 bytes for P-256.
    /// </summary>
    public byte[] SignChallenge(string challengeId,string nonce,IDeviceIdentity identity){if(!identity.IsAvailable||challengeId.Length<1||challengeId.Length>128||nonce.Length<32||nonce.Length>512)throw new InvalidDataException("Invalid challenge.");using var root=StrictJson.Parse(JsonSerializer.Serialize(new{challenge_id=challengeId,nonce,fingerprint_v=identity.FingerprintVersion,fingerprint=identity.FingerprintDigest,device_key=Base64Url.Encode(ExportPublicKey())}));var bytes=Encoding.UTF8.GetBytes("CaldeDor-Device-Challenge-V2\n"+CanonicalJson.Serialize(root.RootElement));using var ecdsa=new ECDsaCng(_key);return ecdsa.SignData(bytes,HashAlgorithmName.SHA256,LegacySignatureFormat.IeeeP1363FixedFieldConcatenation);}
    public void Dispose()=>_key.Dispose();
}
