namespace CaldeDor.Core.V2;

/// <summary>유료 라이선스 객체.</summary>
public sealed record PaidLicense(string LicenseId, string CustomerId, string DeviceId, string Sku,
                                 int Grade, int FingerprintVersion, string FingerprintDigest, long Revision);
