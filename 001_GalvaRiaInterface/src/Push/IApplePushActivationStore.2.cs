/*
 * Records a cloud warn history request from push user info, then takes it back later as a
 * notification, with both steps reporting success.
 */
using GalvaRia.Interface.CloudWarn;

namespace GalvaRia.Interface.Push;

public interface IApplePushActivationStore
{
    bool TryRecordCloudWarnHistoryRequest(string userInfo);

    bool TryTakeCloudWarnHistoryRequest(out CloudWarnTriggerNotification? notification);
}
