/*
 * Lets a candle chart show, save and push overlay instruments through one object. Overlay queries
 * and add/clear calls go straight to the data source. Save writes the data source's current
 * overlay list for a main instrument. Every subscription call hands the registry the one push
 * handler given at construction. Remove stops the push, drops the overlay, then saves, so the
 * stored list no longer holds the removed instrument.
 */
using GalvaRia.Business.Layout;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Widgets.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 承接 K 线叠加品种的 UI 展示、持久化与推送生命周期协调；推送引用计数交给独立注册表。
/// </summary>
internal sealed class CandleOverlayCoordinator
{
    private readonly CandleDataSource _dataSource;
    private readonly OverlayConfigPersistenceService _persistence;
    private readonly OverlayPushSubscriptionRegistry<IRealTimePushData> _subscriptions;
    /// <summary>
    /// Passed unchanged to every register and stop call, so the same handler is attached and
    /// detached.
    /// </summary>
    private readonly PushedEventHandler<IRealTimePushData> _pushHandler;

    internal CandleOverlayCoordinator(
        CandleDataSource dataSource,
        WidgetFeedScope feedScope,
        OverlayConfigPersistenceService persistence,
        PushedEventHandler<IRealTimePushData> pushHandler)
    {
        _dataSource = dataSource;
        _persistence = persistence;
        _pushHandler = pushHandler;
        // Each coordinator owns its own registry, built from the feed scope with the fixed key
        // "candle:overlay".
        _subscriptions = new OverlayPushSubscriptionRegistry<IRealTimePushData>(
            feedScope,
            "candle:overlay");
    }

    internal IReadOnlyList<CandleDataSource.OverlayMeta> GetMetas() =>
        _dataSource.GetOverlayMetas();

    internal IEnumerable<Security> GetSecurities() =>
        _dataSource.GetOverlaySecurities();

    internal List<CandleDataSource.OverlayMeta> GetSavedOverlays(Security mainSecurity) =>
        _persistence.GetOverlaysCandle(mainSecurity);

    internal void AddOverlays(IReadOnlyList<CandleDataSource.OverlayCandleData> overlays) =>
        _dataSource.AddOverlays(overlays);

    internal void ClearData()
    {
        _dataSource.ClearOverlays();
    }

    internal void Save(Security? mainSecurity)
    {
        // A null main security, or one that IsNullOrBad rejects, skips the write and leaves the
        // stored list as it was.
        if (mainSecurity != null && !Security.IsNullOrBad(mainSecurity))
        {
            _persistence.SaveOverlays(
                mainSecurity,
                _dataSource.GetOverlayMetas());
        }
    }

    /// <summary>
    /// The order matters: Save reads the overlay metas after RemoveOverlay, so it persists only the
    /// remaining overlays.
    /// </summary>
    internal void Remove(Security? overlaySecurity, Security? mainSecurity)
    {
        StopSubscription(overlaySecurity!);
        _dataSource.RemoveOverlay(overlaySecurity!);
        Save(mainSecurity);
    }

    /// <summary>
    /// Uses == against each meta's Security. With no overlays this returns false.
    /// </summary>
    internal bool IsActive(Security? security) =>
        _dataSource.GetOverlayMetas()
            .Any(meta => meta.Security == security);

    internal bool HasSubscription(Security security) => _subscriptions.HasSubscription(security);

    internal bool TryRegisterSubscription(
        Security security,
        IPushJob<IRealTimePushData> pushJob) =>
        _subscriptions.TryRegister(security, pushJob, _pushHandler);

    internal void StopSubscription(Security security) =>
        _subscriptions.Stop(security, _pushHandler);

    internal void StopAllSubscriptions() => _subscriptions.StopAll(_pushHandler);

    internal bool TryResolveSubscription(
        IPushJob<IRealTimePushData>? pushJob,
        out Security security) =>
        _subscriptions.TryResolve(pushJob, out security!);
}
