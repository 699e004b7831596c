/*
 * Shows a trend chart of an option's target security: the widget wraps one ComboChartWidget that
 * starts on the trend period and passes data feed, linkage, panel menu, title, persistence and
 * preference calls straight to it. Setting the security bumps a version counter and starts a
 * fire-and-forget resolve that maps an option to its target through OptionSecurityCatalog, using a
 * locked per-widget cache. Non-option securities pass through unchanged. When a resolve finishes,
 * its result is dropped if a newer assignment has happened since. Otherwise the inner chart gets
 * the target on the UI thread and restarts its feed.
 */
using System.Text.Json;
using Avalonia.Controls;
using GalvaRia.Business;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Options;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Alert;
using GalvaRia.ServiceBase.DrawingTool;
using GalvaRia.Widgets.ComboChart;
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using GalvaRia.Widgets.Quote;

namespace GalvaRia.Widgets;

/// <summary>
/// Each CreateWidget call returns a new widget registered under the option target trend chart key.
/// </summary>
public sealed class OptionTargetTrendChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.OptionTargetTrendChart;

    public override Widget CreateWidget() => new OptionTargetTrendChartWidget();
}

public sealed class OptionTargetTrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor, IDiyPanelTitleProvider, IDiyPanelTitleOverlayProvider, IWidgetPersistentConfigurable, IChartPreferenceRefreshable
{
    /// <summary>
    /// Bumped with Interlocked on each accepted security change, so every resolve carries the
    /// version it started under and can tell whether it is still current.
    /// </summary>
    private int _securityResolveVersion;
    /// <summary>
    /// Does all charting and data work; this widget only changes which security it is given.
    /// </summary>
    private readonly ComboChartWidget _comboChart = new ComboChartWidget(true);
    private readonly object _targetCacheLock = new object();
    /// <summary>
    /// Maps an option security to its resolved target, including BadSecurity results, and is read
    /// and written only under _targetCacheLock because resolves finish on async continuations.
    /// </summary>
    private readonly Dictionary<Security, Security> _targetSecurityCache = new Dictionary<Security, Security>();
    /// <summary>
    /// Starts as BadSecurity rather than null, so a first assignment of BadSecurity is ignored by
    /// the equality check in the setter.
    /// </summary>
    private Security _security = Security.BadSecurity;

    public OptionTargetTrendChartWidget()
    {
        MinWidth = 0;
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The initial period must be set before the chart becomes the content.
        _comboChart.SetInitialPeriod(Periods.trend.Key);
        Content = _comboChart;
    }

    /// <summary>
    /// Subscribers attach directly to the inner chart, so config changes it raises reach them
    /// unchanged.
    /// </summary>
    public event EventHandler? WidgetConfigChanged
    {
        add => _comboChart.WidgetConfigChanged += value;
        remove => _comboChart.WidgetConfigChanged -= value;
    }

    public Security security
    {
        get => _security;
        set
        {
            // Reassigning the same security skips both the resolve and the feed restart.
            if (value == _security)
            {
                return;
            }

            _security = value;
            // Example: setting A gives version 1 and setting B gives version 2. When A's lookup
            // later completes, 1 != 2 and its result is discarded, so B is never overwritten.
            int version = Interlocked.Increment(ref _securityResolveVersion);
            // Not awaited; ApplyTargetSecurityAsync catches and logs its own exceptions.
            _ = ApplyTargetSecurityAsync(value, version);
        }
    }

    public override void StartDataFeed()
    {
        _comboChart.StartDataFeed();
    }

    public override void StopDataFeed()
    {
        _comboChart.StopDataFeed();
    }

    public override void RegisterLinkage()
    {
        // Registration goes base first, then the inner chart; UnregisterLinkage undoes it in
        // reverse order.
        base.RegisterLinkage();
        _comboChart.RegisterLinkage();
    }

    public override void UnregisterLinkage()
    {
        _comboChart.UnregisterLinkage();
        base.UnregisterLinkage();
    }

    public override void MarketInitial(string market)
    {
        _comboChart.MarketInitial(market);
    }

    public override void Dispose()
    {
        // The inner chart is disposed before the base widget.
        _comboChart.Dispose();
        base.Dispose();
    }

    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context) =>
        _comboChart.GetPanelMenuItems(context);

    public Control? GetPanelTopRightOverlay(DiyPanelMenuContext context) =>
        _comboChart.GetPanelTopRightOverlay(context);

    public Control? GetPanelTitleOverlay() => _comboChart.GetPanelTitleOverlay();

    public event Action<string?>? TitleChanged
    {
        add => _comboChart.TitleChanged += value;
        remove => _comboChart.TitleChanged -= value;
    }

    public string? CurrentTitle => _comboChart.CurrentTitle;

    public bool IsRuntimeTitleDisplayedByHost
    {
        get => _comboChart.IsRuntimeTitleDisplayedByHost;
        set => _comboChart.IsRuntimeTitleDisplayedByHost = value;
    }

    public string? CaptureWidgetConfigJson() => _comboChart.CaptureWidgetConfigJson();

    public void RestoreWidgetConfigJson(string? json) => _comboChart.RestoreWidgetConfigJson(json);

    public void RefreshChartPreferences() => _comboChart.RefreshChartPreferences();

    private async Task ApplyTargetSecurityAsync(Security optionSecurity, int resolveVersion)
    {
        try
        {
            var targetSecurity = await ResolveTargetSecurityAsync(optionSecurity);
            // The security may have changed during the await. Applying a stale target here would
            // replace the newer one.
            if (resolveVersion != _securityResolveVersion)
            {
                return;
            }

            // Setting the inner chart's security must happen on the UI thread. If already there,
            // apply it directly; otherwise marshal through the dispatcher.
            if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
            {
                _comboChart.security = targetSecurity;
                // The feed is restarted so it subscribes for the new target.
                _comboChart.RestartDataFeed();
                return;
            }

            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                _comboChart.security = targetSecurity;
                _comboChart.RestartDataFeed();
            });
        }
        catch (Exception ex)
        {
            // The task is discarded by the setter, so logging is the only place a failure
            // surfaces.
            LogHelper.Quote.LogError($"[OptionTargetTrendChartWidget] ApplyTargetSecurityAsync failed: {ex}");
        }
    }

    private async Task<Security> ResolveTargetSecurityAsync(Security optionSecurity)
    {
        // Null or bad input resolves to BadSecurity without touching the cache or catalog.
        if (Security.IsNullOrBad(optionSecurity))
        {
            return Security.BadSecurity;
        }

        if (!optionSecurity.Market.IsOption())
        {
            // A non-option security is its own target.
            return optionSecurity;
        }

        // 行情报价里的期权证券经常复用，避免每次切换叶子都打一次期权目录。
        lock (_targetCacheLock)
        {
            // A cache hit returns at once without awaiting the catalog.
            if (_targetSecurityCache.TryGetValue(optionSecurity, out var cached))
            {
                return cached;
            }
        }

        // The await happens outside the lock, because a lock cannot be held across an await.
        var target = await OptionSecurityCatalog.GetTargetSecurityAsync(optionSecurity);
        lock (_targetCacheLock)
        {
            // 结果可能是 BadSecurity，也要缓存，避免坏叶子被反复解析。
            _targetSecurityCache[optionSecurity] = target;
        }
        return target;
    }
}
