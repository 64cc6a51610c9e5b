/*
 * Desktop pairing data: id, browser code, username and expiry.
 */
namespace CaldeDor.Core.V2;
public sealed record DesktopPairing(string Id,string BrowserCode,string Username,DateTimeOffset ExpiresAt);
