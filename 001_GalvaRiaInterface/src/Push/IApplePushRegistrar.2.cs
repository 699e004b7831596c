namespace GalvaRia.Interface.Push;

/// <summary>
/// Apple 平台推送注册器接口。
/// </summary>
public interface IApplePushRegistrar
{
    /// <summary>
    /// Call this before Start so that taps on notifications are handled from the first registration
    /// onward.
    /// </summary>
    void InitializeNotificationResponseHandling();

    /// <summary>
    /// Begins device registration with the platform push service.
    /// </summary>
    void Start();
}
