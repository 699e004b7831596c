/*
 * Records a cloud-warning history request taken from push user info, and hands it out later
 * through a Try call.
 */
using GalvaRia.Interface.CloudWarn;

namespace GalvaRia.Interface.Push;

public interface IApplePushActivationStore
{
    bool TryRecordCloudWarnHistoryRequest(string? userInfo);

    bool TryTakeCloudWarnHistoryRequest(out CloudWarnTriggerNotification? notification);
}
