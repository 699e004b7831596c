/*
 * Hosts an embedded web page that shows limit-up statistics for the current security, or a plain
 * text notice when no browser is available. The widget never pushes data. It dispatches a
 * context-changed event into the page, and the page pulls data through the bridge's single
 * getSnapshot handler, which runs GetSnapshotAsync on the UI thread. A revision counter and the
 * in-flight cancellation source let security changes, hiding, navigation and disposal cancel older
 * reads, so those reads come back as inactive. _active gates every read and is set by
 * StartDataFeed and cleared by StopDataFeed or Dispose.
 */
using Avalonia;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.StockAnalysis;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.Widgets.StockAnalysis;

/// <summary>
/// 股性总览面板。
/// </summary>
internal sealed class StockCharacterOverviewWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelRefreshable
{
    /// <summary>
    /// Stays null when the browser service is unavailable, so RefreshPanel and Dispose check it
    /// before use.
    /// </summary>
    private readonly GalvaRiaBrowserView _browser;
    private readonly IStockAnalysisService _analysis = ServiceLocator.GetService<IStockAnalysisService>();
    /// <summary>
    /// Supplies the page URL to load and the Allows check applied both to the current URL and to
    /// the bridge.
    /// </summary>
    private readonly GalvaRiaWebPageSourceSnapshot _source =
        GalvaRiaWebPageSourceSettings.GetSnapshot("stock-character");
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Timeout source of the read in flight, kept so InvalidateSnapshot can cancel it.
    /// </summary>
    private CancellationTokenSource? _request;
    /// <summary>
    /// Incremented on every invalidation; a read whose captured value no longer matches reports
    /// inactive instead of data.
    /// </summary>
    private long _revision;
    private bool _active;
    private bool _disposed;

    /// <summary>
    /// 初始化股性面板。
    /// </summary>
    public StockCharacterOverviewWidget()
    {
        // Without a browser the constructor returns early, so _browser stays null and only the
        // secondary-colored notice is shown.
        if (!GalvaRiaBrowserService.IsAvailable)
        {
            var text = new FxTextBlock
            {
                Text = "当前平台无法打开股性网页",
                Margin = new Thickness(12)
            };
            TextBlockExtension.SetForegroundKey(text, "Brush.TextSecondary");
            Content = text;
            return;
        }

        // The bridge factory captures this widget, so page calls reach GetSnapshotAsync and share
        // its revision state.
        _browser = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            _source.ResolvedSource,
            "个股股性",
            nameof(StockCharacterOverviewWidget),
            "StockCharacter",
            SurfaceStyle: GalvaRiaBrowserSurfaceStyle.Default,
            AutoOpenDevTools: _source.AutoOpenDevTools,
            PageBridgeFactory: () => new PageBridge(this))
        {
            EnableThemePalette = true
        });
        // Moving the view back into the visual tree re-runs RefreshPanel, so the page reads again.
        _browser.ReattachedToVisualTree += OnReattached;
        Content = _browser;
    }

    /// <summary>
    /// 股票由切换和自动联动写入。
    /// 同股静默不刷新；新股让旧请求失效，空证券显示本地状态。
    /// </summary>
    public Security security
    {
        get => _security;
        set
        {
            // An equal security is ignored, so repeated linkage writes do not cancel a read that
            // is already running.
            if (_disposed || _security == value)
                return;
            _security = value;
            RefreshPanel();
        }
    }

    /// <summary>
    /// 股性表格随布局缩放，不按像素尺寸重启刷新。
    /// 数据只由证券变化、显隐变化和页面挂回触发。
    /// </summary>
    protected override bool ShouldRestartDataFeedOnSizeChanged(Size oldSize, Size newSize) => false;

    /// <summary>
    /// 面板显示后查询一次。
    /// </summary>
    public override void StartDataFeed()
    {
        // A second start while active, or a start while hidden, does nothing.
        if (_disposed || _active || !IsEffectivelyVisible)
            return;
        _active = true;
        RefreshPanel();
    }

    /// <summary>
    /// Tab 隐藏时取消旧请求。新打开时重查。
    /// </summary>
    public override void StopDataFeed()
    {
        // Clearing _active before refreshing sends detail false to the page and cancels the
        // in-flight read, which then reports inactive.
        _active = false;
        RefreshPanel();
    }

    /// <summary>
    /// 共享刷新入口。
    /// 刷新会让早于当前修订的响应失效。
    /// </summary>
    public void RefreshPanel()
    {
        // Invalidation runs before the guards, so pending reads are dropped even when the page
        // cannot be notified.
        InvalidateSnapshot();
        if (_disposed || _browser is null)
            return;
        // The event is sent only when the loaded URL is absolute and allowed by the source
        // settings; a page that has not loaded or has moved elsewhere gets nothing.
        if (!Uri.TryCreate(_browser.CurrentUrl, UriKind.Absolute, out var current) ||
            !_source.Allows(current))
            return;
        // Fire-and-forget call; NotifyContextAsync catches and logs its own failures.
        _ = NotifyContextAsync();
    }

    private async Task NotifyContextAsync()
    {
        try
        {
            // Only the active flag is sent, not the security; data reaches the page solely through
            // getSnapshot.
            var active = _active ? "true" : "false";
            await _browser.ExecuteScriptAsync(
                $"window.dispatchEvent(new CustomEvent('galvaria-stock-character-context-changed', " +
                $"{{ detail: {active} }}));");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[StockCharacterOverviewWidget] 上下文通知失败: {ex.GetType().Name}");
        }
    }

    /// <summary>
    /// 让在途请求和旧响应一起失效。
    /// </summary>
    private void InvalidateSnapshot()
    {
        // The revision is bumped and _request is swapped out before Cancel, so the cancelled read
        // sees a revision mismatch and its finally block leaves any newer _request alone.
        _revision++;
        var request = _request;
        _request = null;
        request?.Cancel();
    }

    private void OnReattached(object? sender, EventArgs e) => RefreshPanel();

    /// <summary>
    /// 页面主动读取快照。未显示或未选择股票返回本地状态。
    /// </summary>
    private async Task<object?> GetSnapshotAsync()
    {
        if (_disposed || !_active)
            return new { status = "inactive" };
        // The security is captured up front, so a change during the await cannot alter which
        // security this read asks for.
        var target = _security;
        if (Security.IsNullOrBad(target))
            return new { status = "empty", message = "请选择股票" };
        if (!StockAnalysisService.SupportsSecurity(target))
            return new { status = "empty", message = "该证券暂无股性数据" };

        // Each read cancels the previous one. For example, a first call captures revision 5, a
        // second call bumps it to 6 and cancels the first, and the first then returns inactive.
        InvalidateSnapshot();
        var revision = _revision;
        // The timeout source is disposed when the method returns, and the finally block clears
        // _request first.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        try
        {
            _request = timeout;
            var snapshot = await _analysis.GetLimitUpAsync(target, timeout.Token);
            // State is checked again after the await because the security, visibility or disposal
            // may have changed meanwhile.
            if (_disposed || !_active || _revision != revision)
                return new { status = "inactive" };
            // If the timeout fired but the service still returned, the result is treated as a
            // timeout error.
            timeout.Token.ThrowIfCancellationRequested();
            // startDate is one year before UpdatedDate and is null when UpdatedDate is null;
            // records are projected into an array.
            return new
            {
                status = "data",
                data = new
                {
                    meta = new
                    {
                        startDate = snapshot.UpdatedDate?.AddYears(-1),
                        endDate = snapshot.UpdatedDate
                    },
                    stats = new
                    {
                        successCount = snapshot.SuccessCount,
                        naturalSuccessCount = snapshot.NaturalSuccessCount,
                        brokenCount = snapshot.BrokenCount,
                        naturalSuccessRate = snapshot.NaturalSuccessRate
                    },
                    predictions = new
                    {
                        highOpenProbability = snapshot.HighOpenProbability,
                        averageOpenGain = snapshot.AverageOpenGain,
                        nextDayRiseProbability = snapshot.NextDayRiseProbability,
                        averageCloseGain = snapshot.AverageCloseGain
                    },
                    records = snapshot.Records
                        .Select(record => new
                        {
                            tradingDate = record.Date,
                            closeDescription = record.CloseDescription,
                            reason = record.Reason
                        })
                        .ToArray()
                }
            };
        }
        catch (OperationCanceledException)
        {
            // A cancellation caused by invalidation, hiding or disposal reports inactive;
            // otherwise it came from the 12-second timeout and reports a retryable error.
            return _disposed || !_active || _revision != revision
                ? new { status = "inactive", message = string.Empty }
                : new { status = "error", message = "读取股性数据超时，请重试" };
        }
        catch (Exception ex)
        {
            // Only the exception type is logged, and the result follows the same inactive-or-error
            // split.
            LogHelper.Quote.LogWarn($"[StockCharacterOverviewWidget] 股性读取失败: {ex.GetType().Name}");
            return _disposed || !_active || _revision != revision
                ? new { status = "inactive", message = string.Empty }
                : new { status = "error", message = "股性数据暂不可用，请重试" };
        }
        finally
        {
            // _request is cleared only if it still belongs to this read, since a newer read may
            // have replaced it.
            if (ReferenceEquals(_request, timeout))
                _request = null;
        }
    }

    /// <inheritdoc />
    public override void Dispose()
    {
        // Repeated Dispose calls are no-ops.
        if (_disposed)
            return;
        _disposed = true;
        // The widget is marked disposed and inactive before invalidating, so the cancelled read
        // reports inactive rather than an error.
        _active = false;
        InvalidateSnapshot();
        if (_browser is not null)
        {
            // The handler is detached before the view is disposed.
            _browser.ReattachedToVisualTree -= OnReattached;
            _browser.Dispose();
        }
        base.Dispose();
    }

    private sealed class PageBridge : GalvaRiaWebPageBridge
    {
        private readonly StockCharacterOverviewWidget _owner;

        public PageBridge(StockCharacterOverviewWidget owner)
        {
            _owner = owner;
        }

        public override string Name => "StockCharacter";

        /// <summary>
        /// The page may use the bridge only from URIs that the source settings allow.
        /// </summary>
        public override bool IsAllowed(Uri uri) => _owner._source.Allows(uri);

        /// <summary>
        /// 导航前失效当前请求。页面仍只调用一个读取指令。
        /// </summary>
        public override void OnNavigationStarted() => _owner.InvalidateSnapshot();

        /// <summary>
        /// Exposes a single ordinal-keyed command that ignores its argument and marshals
        /// GetSnapshotAsync to the UI thread, so widget state is only touched there.
        /// </summary>
        public override IReadOnlyDictionary<string, Func<JsonElement?, Task<object?>>> BuildHandlers() =>
            new Dictionary<string, Func<JsonElement?, Task<object?>>>(StringComparer.Ordinal)
            {
                ["StockCharacter.getSnapshot"] = async _ =>
                    await Dispatcher.UIThread.InvokeAsync(_owner.GetSnapshotAsync)
            };
    }
}
