/*
 * Loads a list of securities related to the linked focus security through the derived class's
 * LoadSecuritiesAsync and shows it in the grid, with placeholder name and code rows until quotes
 * arrive. Every change of focus cancels the previous load through the shared
 * CancellationTokenSource, and results are applied on the UI thread only if that load was not
 * cancelled meanwhile. While the control is hidden or not UI-ready, quote requests are held back
 * and _pendingRefreshWhenVisible is set, so the request is reissued when the control becomes
 * visible. Derived panels learn about empty or failed results through OnRelationEmptyStateChanged.
 */
using Avalonia;
using Avalonia.Threading;
using GalvaRia.Business.Layout;
using GalvaRia.Business.SecurityGrid;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.SecurityPaintGrid;

/// <summary>
/// 合约关系型证券面板的公共基类，统一处理关系查询、可见性和避免退订后卡死等行为。
/// </summary>
internal abstract class ContractRelationGridWidgetBase : SecurityPaintGridBaseWidget, ISecuritySettable, ISecuritySelectionReceiver
{
    /// <summary>
    /// Reason passed to OnRelationEmptyStateChanged: None at the start of each reload and for a
    /// non-empty result, NoMatchingContracts for an empty list, RequestFailed when the load throws.
    /// </summary>
    protected enum ContractRelationEmptyStateReason
    {
        None = 0,
        NoMatchingContracts = 1,
        RequestFailed = 2
    }

    /// <summary>
    /// Built once per widget from the quote core obtained through ServiceLocator; the service's
    /// empty-result throttle is static, so all widgets share it.
    /// </summary>
    private readonly ContractRelationSecurityService _securityService = new(ServiceLocator.GetService<IQuoteDataCore>());

    /// <summary>
    /// Replaced on every reload after the old one is cancelled and disposed, so a late completion
    /// of an older load cannot overwrite newer results.
    /// </summary>
    private CancellationTokenSource _reloadCancellationToken = new();
    private Security _linkedSecurity = Security.BadSecurity;
    /// <summary>
    /// Set when there are rows whose quote request was held back because the control was hidden or
    /// not ready; consumed once when the control becomes visible and ready.
    /// </summary>
    private bool _pendingRefreshWhenVisible;

    protected override bool SupportsActiveScrollSnapshotFromCachedOrder => false;

    public override SecuritySelectionRole SecuritySelectionRole => SecuritySelectionRole.Receiver;

    protected ContractRelationGridWidgetBase(SecurityGridConfigModel config)
    {
        // A failed configuration is only logged; construction continues.
        if (!SecurityGridHelper.TryConfigureExistingSecurityGrid(this, config))
            LogHelper.Quote.LogError($"[{GetType().Name}] Configure security grid failed.");
    }

    /// <summary>
    /// 由派生面板按焦点合约加载关系列表。
    /// </summary>
    protected abstract Task<List<Security>> LoadSecuritiesAsync(ContractRelationSecurityService service, Security security, CancellationToken cancellationToken);

    /// <summary>
    /// 当前焦点合约；当前联动面板只响应这个值的变化，不消费面板内部高亮点击。
    /// </summary>
    public Security security
    {
        get => _linkedSecurity;
        set
        {
            // Assigning the current security again starts no reload, so the existing list is kept.
            if (_linkedSecurity == value)
                return;

            _linkedSecurity = value;
            // The base grid also receives the focus. The reload runs fire-and-forget;
            // ReloadSecuritiesAsync catches its own exceptions.
            base.security = value;
            _ = ReloadSecuritiesAsync(value);
        }
    }

    /// <summary>
    /// Routed through the public property so interface callers also get the same-value check and
    /// the reload.
    /// </summary>
    Security ISecuritySettable.security
    {
        get => security;
        set => security = value;
    }

    /// <summary>
    /// 监听当前控件的显示状态，隐藏时记录是否需要刷新，恢复显示后再重新请求数据。
    /// </summary>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // Only changes of IsVisible that carry a bool value are handled.
        if (e.Property != IsVisibleProperty || e.NewValue is not bool visible)
            return;

        if (!visible)
        {
            // On hide, remembers whether any local or displayed rows exist that will need a new
            // request later.
            _pendingRefreshWhenVisible = HasPendingRelationSecurities();
            LogHelper.Quote.LogInfo($"[{GetType().Name}] VisibleChanged hidden pendingRefresh={_pendingRefreshWhenVisible} localCount={LocalSecurities?.Count ?? 0} displayedCount={DisplayedSecurities?.Count ?? 0}");
            return;
        }

        // If the control is visible but the UI is not ready, the flag stays set for a later
        // visibility change.
        if (!_pendingRefreshWhenVisible || !IsUIStatusReady())
            return;

        LogHelper.Quote.LogInfo($"[{GetType().Name}] VisibleChanged visible and ready pendingRefresh=true localCount={LocalSecurities?.Count ?? 0} displayedCount={DisplayedSecurities?.Count ?? 0}");
        // Cleared before requesting so the deferred request goes out only once.
        _pendingRefreshWhenVisible = false;

        // The local list takes the full request path; with only displayed rows, their data is
        // re-requested without rebuilding the subscription.
        if (LocalSecurities?.Count > 0)
            RaiseComponentRequestSecurities(SecuritiesRequestSource.NotSpecified);
        else if (DisplayedSecurities?.Count > 0)
            RequestDisplayedDataAsync(DisplayedSecurities, RequestFields, forceRealtimeRequest: false, requestOtherData: true, rebuildSubscription: false);
    }

    public override void Dispose()
    {
        // Cancels any in-flight load so its UI-thread callback returns without touching this
        // widget.
        _reloadCancellationToken.Cancel();
        _reloadCancellationToken.Dispose();
        base.Dispose();
    }

    /// <summary>
    /// 仅在联动列表已经装载时，才在真实尺寸变化后补发一次行情请求；
    /// 这样可以覆盖首屏隐藏期间只有本地变量被创建、但还未拿到可订阅布局时的情况。
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize)
    {
        return HasPendingRelationSecurities();
    }

    /// <summary>
    /// 面板拖拽停止后补发一次行情请求，避免拖拽过程中反复退订/回流。
    /// </summary>
    protected override bool ShouldRestartDataFeedAfterInteractiveResize()
    {
        return HasPendingRelationSecurities();
    }

    /// <summary>
    /// 统一响应联动焦点变化并重新加载关系列表。
    /// </summary>
    private async Task ReloadSecuritiesAsync(Security security)
    {
        // The token captured below belongs to this call only; a later reload can only cancel it,
        // never swap it.
        _reloadCancellationToken.Cancel();
        _reloadCancellationToken.Dispose();
        _reloadCancellationToken = new CancellationTokenSource();

        var cancellationToken = _reloadCancellationToken.Token;
        // Clears any empty-state message right away; NotifyRelationEmptyStateChanged is used
        // because the setter may run off the UI thread.
        NotifyRelationEmptyStateChanged(security, ContractRelationEmptyStateReason.None);
        LogHelper.Quote.LogInfo($"[{GetType().Name}] ReloadSecuritiesAsync start security={security} isVisible={IsVisible} isUIReady={IsUIStatusReady()} localCount={LocalSecurities?.Count ?? 0} displayedCount={DisplayedSecurities?.Count ?? 0}");

        try
        {
            var securities = await LoadSecuritiesAsync(_securityService, security, cancellationToken);
            // Stops a load that finished normally after a newer reload had already cancelled it.
            cancellationToken.ThrowIfCancellationRequested();

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again because a newer reload may start between the await and the
                // dispatched callback.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // Name and code placeholders are set before the local list so rows show text
                // before quotes arrive; the value is null when the list is empty or holds only bad
                // entries.
                ExtraRealtimeData = BuildInitialRealtimeReply(securities);
                // Example: three contracts loaded while hidden gives true, so the visibility
                // handler requests them later; zero contracts gives false.
                _pendingRefreshWhenVisible = !IsUIStatusReady() && securities.Count > 0;
                LogHelper.Quote.LogInfo($"[{GetType().Name}] ReloadSecuritiesAsync apply security={security} loadedCount={securities.Count} isVisible={IsVisible} isUIReady={IsUIStatusReady()} pendingRefresh={_pendingRefreshWhenVisible}");
                OutSetLocalSecurities(securities);
                OnRelationEmptyStateChanged(securities.Count > 0 ? ContractRelationEmptyStateReason.None : ContractRelationEmptyStateReason.NoMatchingContracts, security);
            });
        }
        catch (OperationCanceledException)
        {
            // Cancellation is only logged; the grid keeps whatever list it already shows.
            LogHelper.Quote.LogInfo($"[{GetType().Name}] ReloadSecuritiesAsync canceled security={security}");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[{GetType().Name}] ReloadSecuritiesAsync failed security={security} isVisible={IsVisible} isUIReady={IsUIStatusReady()} localCount={LocalSecurities?.Count ?? 0} displayedCount={DisplayedSecurities?.Count ?? 0} error={ex}");
            // On failure the grid is cleared and RequestFailed is reported, unless a newer reload
            // has cancelled this one.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (cancellationToken.IsCancellationRequested)
                    return;

                _pendingRefreshWhenVisible = false;
                ExtraRealtimeData = null;
                OutSetLocalSecurities([]);
                OnRelationEmptyStateChanged(ContractRelationEmptyStateReason.RequestFailed, security);
            });
        }
    }

    /// <summary>
    /// 避免隐藏状态下继续向下发送请求，防止退订后再次触发请求导致一直卡住。
    /// </summary>
    protected override void RaiseComponentRequestSecurities(SecuritiesRequestSource source = SecuritiesRequestSource.NotSpecified)
    {
        // Off the UI thread the call is posted to it and returns at once without waiting.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.InvokeAsync(() => RaiseComponentRequestSecurities(source));
            return;
        }

        // While not ready, nothing reaches the base request; only the pending flag is recorded.
        if (!IsUIStatusReady())
        {
            _pendingRefreshWhenVisible = HasPendingRelationSecurities();
            LogHelper.Quote.LogInfo($"[{GetType().Name}] RaiseComponentRequestSecurities deferred source={source} isVisible={IsVisible} isLoaded={IsLoaded} pendingRefresh={_pendingRefreshWhenVisible} localCount={LocalSecurities?.Count ?? 0} displayedCount={DisplayedSecurities?.Count ?? 0}");
            return;
        }

        base.RaiseComponentRequestSecurities(source);
    }

    private bool HasPendingRelationSecurities()
    {
        // A null list counts as empty.
        return LocalSecurities?.Count > 0 || DisplayedSecurities?.Count > 0;
    }

    private static GalvaRia.Interface.QuoteResponse.IRealTimeReplyData? BuildInitialRealtimeReply(
        IReadOnlyList<Security> securities)
    {
        var data = new Dictionary<Security, Dictionary<GalvaRia.Model.QuoteField, object>>();
        foreach (var security in securities)
        {
            // Null or bad securities get no placeholder row.
            if (Security.IsNullOrBad(security))
                continue;

            var code = security.Code.ToString();
            var securityName = CodeDBManager.GetSecurityName(code, security.Market);
            data[security] = new Dictionary<GalvaRia.Model.QuoteField, object>
            {
                [QuoteFields.security_name] = securityName,
                [QuoteFields.full_code] = code
            };
        }

        // Returns null rather than an empty reply when no usable security was found.
        return data.Count > 0
            ? new InitialRealtimeReply(data)
            : null;
    }

    private sealed class InitialRealtimeReply(Dictionary<Security, Dictionary<GalvaRia.Model.QuoteField, object>> data) : GalvaRia.Interface.QuoteResponse.IRealTimeReplyData
    {
        public Dictionary<Security, Dictionary<GalvaRia.Model.QuoteField, object>> data { get; } = data;
    }

    /// <summary>
    /// Empty by default; always invoked on the UI thread.
    /// </summary>
    protected virtual void OnRelationEmptyStateChanged(ContractRelationEmptyStateReason reason, Security security)
    {
    }

    private void NotifyRelationEmptyStateChanged(Security security, ContractRelationEmptyStateReason reason)
    {
        // Runs inline on the UI thread, otherwise posts the call to it.
        if (Dispatcher.UIThread.CheckAccess())
        {
            OnRelationEmptyStateChanged(reason, security);
            return;
        }

        Dispatcher.UIThread.InvokeAsync(() => OnRelationEmptyStateChanged(reason, security));
    }
}
