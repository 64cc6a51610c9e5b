namespace CaldeDor.Core.V2;

/// <summary>A paid licence.</summary>
public sealed record PaidLicense(string LicenseId, string CustomerId, string DeviceId, string Sku,
                                 int Grade, int FingerprintVersion, string FingerprintDigest, long Revision);
