/*
 * Builds a single GMS device record from the current auth snapshot plus the token and environment
 * passed in, serializes it to JSON, and posts it with a cookie to the registration endpoint.
 * Success is only logged; any failure propagates to the caller.
 */
using GalvaRia.Business.Authentication;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Push;
using GalvaRia.Logging;
using GalvaRia.Model.Gms;
using GalvaRia.Util;

namespace GalvaRia.Business.Push;

/// <summary>
/// Uploads the APNs device token to the push service as a GMS "device_info/add" record on the
/// Apple push channel, for the signed-in user and this Mac. A missing sign-in or a failed upload
/// throws; the registrar logs it and uploads again on the next token.
/// </summary>
public sealed class ApplePushRegistrationService : IApplePushRegistrationService
{
    private readonly IAuthenticationService _authenticationService;

    public ApplePushRegistrationService(IAuthenticationService authenticationService)
    {
        _authenticationService = authenticationService ?? throw new ArgumentNullException(nameof(authenticationService));
    }

    public async Task RegisterDeviceTokenAsync(string deviceToken, string deviceEnvironment, CancellationToken cancellationToken = default)
    {
        // A blank token throws before the auth check or any network call.
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceToken);
        // Without a GMS snapshot nothing is sent; the auth service's error text travels in the
        // exception.
        if (!_authenticationService.TryGetCurrentGmsAuthSnapshot(out var snapshot, out var errorMessage))
        {
            throw new InvalidOperationException($"APNs 注册缺少登录信息：{errorMessage}");
        }

        var body = JsonHelper.SerializeObjectByModel(new GmsDeviceUpdateDataModel
        {
            Data =
            [
                new GmsDeviceUpdateData
                {
                    // UI carries the user id and ExtDeviceId the MAC address from the snapshot; a
                    // null environment is sent as an empty string.
                    Object = new GmsDeviceSubscriptionObject
                    {
                        AppId = GmsProtocolDefaults.MacOsAppId,
                        Channel = GmsProtocolDefaults.ApplePushChannel,
                        Version = snapshot.ClientVersion,
                        SystemVersion = snapshot.SystemVersion,
                        UI = snapshot.UserId,
                        DeviceToken = deviceToken,
                        ExtDeviceId = snapshot.MacAddress,
                        DeviceEnv = deviceEnvironment ?? string.Empty
                    }
                }
            ]
        });
        // WaitAsync bounds only this wait on cancellation; the cookie task itself is not cancelled
        // by it.
        var cookie = await CookieManager.ForceGetCookie().WaitAsync(cancellationToken).ConfigureAwait(false);
        await HttpHelper.PostStringAsync(
                HttpEndpoints.Resolve(UrlType.ApplePushDeviceRegistrationUrl),
                body,
                "application/json",
                cookie: cookie,
                cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Reached only when the post did not throw.
        LogHelper.Quote.LogInfo($"[ApplePush] device token 已上报，env={deviceEnvironment}");
    }
}
