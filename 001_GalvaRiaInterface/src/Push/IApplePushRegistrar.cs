/*
 * Two entry points for Apple push setup: notification response handling and start.
 */
namespace GalvaRia.Interface.Push;

public interface IApplePushRegistrar
{
    void InitializeNotificationResponseHandling();

    void Start();
}
