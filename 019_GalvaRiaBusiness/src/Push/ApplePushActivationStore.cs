/*
 * Holds at most one pending cloud-warn history navigation request, parsed from an Apple push
 * notification's user info, until a single consumer takes it. Recording parses the payload and
 * replaces any earlier pending request under the lock. It then publishes an event on the bus.
 * Taking reads and clears the slot under the same lock, so each recorded request is returned once.
 */
using GalvaRia.Interface.Push;
using GalvaRia.Model.Events.Push;

namespace GalvaRia.Business.Push;

public sealed class ApplePushActivationStore : IApplePushActivationStore
{
    private readonly Interface.Events.CalreVioEventBus _eventBus;
    private readonly object _syncRoot = new();
    private Interface.CloudWarn.CloudWarnTriggerNotification? _pendingCloudWarnHistoryRequest;

    public ApplePushActivationStore(Interface.Events.CalreVioEventBus eventBus)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
    }

    public bool TryRecordCloudWarnHistoryRequest(string? userInfo)
    {
        if (!CloudWarn.CloudWarnTriggerNotificationParser.TryParseApplePushUserInfo(
                userInfo,
                out var notification,
                out var reason) || notification == null)
        {
            Logging.LogHelper.Quote.LogInfo($"[ApplePush] 通知点击未形成预警历史跳转：reason={reason}");
            return false;
        }

        lock (_syncRoot)
        {
            // A newer notification replaces one that has not yet been taken; only the latest
            // survives.
            _pendingCloudWarnHistoryRequest = notification;
        }
        // The request is stored before the event is published, so subscribers reacting to it can
        // already take it.
        _eventBus.Publish(new ApplePushCloudWarnHistoryRequestedEvent());
        Logging.LogHelper.Quote.LogInfo(
            $"[ApplePush] 已记录预警历史跳转：market={notification.MarketId}, code={notification.Code}, " +
            $"alertType={notification.TriggerType}");
        return true;
    }

    public bool TryTakeCloudWarnHistoryRequest(out Interface.CloudWarn.CloudWarnTriggerNotification? notification)
    {
        lock (_syncRoot)
        {
            // Reading and clearing in one locked step keeps two concurrent takers from both
            // receiving the same request.
            notification = _pendingCloudWarnHistoryRequest;
            _pendingCloudWarnHistoryRequest = null;
            return notification != null;
        }
    }
}
