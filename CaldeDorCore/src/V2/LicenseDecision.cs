/*
 * Immutable record of a license decision for one device and SKU.
 */
namespace CaldeDor.Core.V2;
public sealed record LicenseDecision(
    string LicenseId,
    string DeviceId,
    string Sku,
    long Version,
    string Status);
