/*
 * Credential provider for a device with no enrollment: it reports no device ID and throws
 * EnrollmentRequiredException on every credential request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace CaldeDor.Core.V2;

public sealed class UnprovisionedDeviceCredentials : IDeviceCredentialProvider {
    public string? DeviceId => null;
    public Task<string> GetEnrolledCredentialAsync(CancellationToken cancellation) => throw new EnrollmentRequiredException();
}
