/*
 * Records the click context from an Apple push as a single pending cloud-warn history request,
 * which a consumer later takes and clears. Parsing happens before locking. Only the swap of the
 * pending value is guarded by _syncRoot. A payload-free event is then published, so listeners know
 * to call TryTakeCloudWarnHistoryRequest. A new click overwrites any request not yet taken, so at
 * most one waits.
 */
using GalvaRia.Business.CloudWarn;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Interface.Events;
using GalvaRia.Interface.Push;
using GalvaRia.Logging;
using GalvaRia.Model.Events.Push;

namespace GalvaRia.Business.Push;

/// <summary>
/// Apple 推送激活与通知点击状态仓库。
/// 仅保留一次待处理的预警历史跳转请求。
/// </summary>
public sealed class ApplePushActivationStore : IApplePushActivationStore
{
    private readonly CalreVioEventBus _eventBus;
    private readonly object _syncRoot = new();

    /// <summary>
    /// 缓存用户点击苹果通知后传入的预警上下文。
    /// 主窗口恢复前可能晚于通知点击，因此不能只依赖事件实时推送。
    /// </summary>
    private CloudWarnTriggerNotification? _pendingCloudWarnHistoryRequest;

    /// <summary>
    /// 创建推送状态仓库。
    /// </summary>
    public ApplePushActivationStore(CalreVioEventBus eventBus)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
    }

    /// <summary>
    /// 记录预警历史跳转请求；只有字段完整的预警请求会被保留。
    /// </summary>
    public bool TryRecordCloudWarnHistoryRequest(string? userInfo)
    {
        // A failed parse and a null notification are both rejected, and the parser's reason is
        // logged.
        if (!CloudWarnTriggerNotificationParser.TryParseApplePushUserInfo(userInfo, out CloudWarnTriggerNotification? notification, out string reason) ||
            notification == null)
        {
            LogHelper.Quote.LogInfo($"[ApplePush] 通知点击未形成预警历史跳转：reason={reason}");
            return false;
        }

        lock (_syncRoot)
        {
            // Replaces any untaken earlier request, so only the latest click is kept.
            _pendingCloudWarnHistoryRequest = notification;
        }

        // Published after the lock is released, and the event carries no data, so subscribers must
        // call TryTakeCloudWarnHistoryRequest to get the notification.
        _eventBus.Publish(new ApplePushCloudWarnHistoryRequestedEvent());
        LogHelper.Quote.LogInfo($"[ApplePush] 已记录预警历史跳转：market={notification.MarketId}, code={notification.Code}, " +
            $"alertType={notification.TriggerType}");
        return true;
    }

    /// <summary>
    /// 读取并清除待处理的预警历史跳转请求。
    /// </summary>
    public bool TryTakeCloudWarnHistoryRequest(out CloudWarnTriggerNotification? notification)
    {
        lock (_syncRoot)
        {
            // Read and clear happen in one locked step, so two concurrent takers cannot both
            // receive the same request.
            notification = _pendingCloudWarnHistoryRequest;
            _pendingCloudWarnHistoryRequest = null;
            return notification != null;
        }
    }
}
