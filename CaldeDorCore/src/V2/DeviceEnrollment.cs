/*
 * Locally verified enrollment record, plus a provider that always reports no enrollment.
 */
namespace CaldeDor.Core.V2;
public sealed record DeviceEnrollment(string DeviceId,int FingerprintVersion,string FingerprintDigest,string DeviceKeyDigest,string ProfileEnrollmentId);
public sealed class UnprovisionedDeviceEnrollment:ILocalDeviceEnrollmentProvider{public DeviceEnrollment? ReadVerifiedIdentity()=>null;}
