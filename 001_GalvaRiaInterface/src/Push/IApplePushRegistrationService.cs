/*
 * Sends a device token together with its environment string, asynchronously and with cancellation.
 */
namespace GalvaRia.Interface.Push;

public interface IApplePushRegistrationService
{
    Task RegisterDeviceTokenAsync(string deviceToken, string deviceEnvironment, CancellationToken cancellationToken = default);
}
