/*
 * Reads and stores enrollment envelopes only after the verifier accepts them against the device
 * identity and the SHA-256 digest of the persisted public key.
 */
namespace CaldeDor.Core.V2;
using System.IO;
using CaldeDor.Core.Legacy;
public interface ILocalDeviceEnrollmentProvider{DeviceEnrollment? ReadVerifiedIdentity();}
public interface IProvisionedEnrollmentStore{DeviceEnrollment? ReadVerifiedIdentity();void StoreAuthenticatedEnrollment(string envelope);}
public sealed class VerifiedLocalDeviceEnrollmentProvider(IDeviceEnrollmentStore store,ILicenseVerifier verifier,IDeviceIdentity identity,Func<byte[]> readPersistedPublicKey):IProvisionedEnrollmentStore,ILocalDeviceEnrollmentProvider
{
    public DeviceEnrollment? ReadVerifiedIdentity(){var read=store.Read();if(read.Status==StoreReadStatus.Absent)return null;if(read.Status!=StoreReadStatus.Present)throw new InvalidDataException("Corrupt enrollment storage.");return verifier.VerifyEnrollment(read.Envelope,identity,KeyDigest());}
    /// <summary>
    /// The envelope is verified before the lock is taken, and the stored enrollment is re-read
    /// under the lock. Rewriting an equal record succeeds, but replacing a different verified
    /// record throws.
    /// </summary>
    public void StoreAuthenticatedEnrollment(string envelope){var incoming=verifier.VerifyEnrollment(envelope,identity,KeyDigest());using var _=store.AcquireWriteLock();var existing=ReadVerifiedIdentity();if(existing!=null&&existing!=incoming)throw new InvalidDataException("Changing a profile enrollment requires authenticated recovery.");store.Write(envelope);}
    private string KeyDigest()=>LegacyConvert.ToHexString(LegacySha256.HashData(readPersistedPublicKey()));
}
