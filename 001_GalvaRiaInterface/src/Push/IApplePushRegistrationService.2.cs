/*
 * Declares the one call that registers an Apple device token with its environment string.
 */
namespace GalvaRia.Interface.Push;

/// <summary>
/// Apple 平台推送注册业务接口。
/// </summary>
public interface IApplePushRegistrationService
{
    Task RegisterDeviceTokenAsync(string deviceToken, string deviceEnvironment, CancellationToken cancellationToken = default);
}
