/*
 * Shows a trend chart for the security an option is attached to, by wrapping a ComboChartWidget
 * that starts on the trend period. Almost every lifecycle, menu, title, persistence, preference
 * and AI member forwards to that inner chart, so subscribers and callers deal with it directly.
 * Setting security bumps a version counter and starts an asynchronous lookup. The lookup turns an
 * option into its target security and caches the result per option. Non-option securities pass
 * through unchanged. The result is given to the inner chart, and its feed is restarted on the UI
 * thread, only if no later assignment has happened in the meantime.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Business.Options;
using GalvaRia.Interface.AI;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Persistence;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using GalvaRia.Widgets.ComboChart;

namespace GalvaRia.Widgets;

/// <summary>
/// 期权挂载标的走势图组件.
/// 作用: 输入期权 Security 后自动解析挂载标的, 并以走势周期复用组合图内容.
/// </summary>
public sealed class OptionTargetTrendChartWidget : Widget, ISecuritySettable, ISecuritySelectionReceiver, IAICapableWidget, IDiyPanelMenuContributor, IDiyPanelTitleProvider, IDiyPanelTitleOverlayProvider, IWidgetPersistentConfigurable, IChartPreferenceRefreshable
{
    private readonly ComboChartWidget _comboChart = new ComboChartWidget(true);
    private readonly object _targetCacheLock = new object();
    /// <summary>
    /// Maps each option security to its resolved target, using Security's own equality as the key.
    /// It is guarded by _targetCacheLock because reads and writes happen on either side of an
    /// await.
    /// </summary>
    private readonly Dictionary<Security, Security> _targetSecurityCache = new Dictionary<Security, Security>();
    private Security _security = Security.BadSecurity;
    /// <summary>
    /// Incremented on every new security assignment so that only the latest resolution is applied.
    /// For example, if A is set (version 1) and then B (version 2), and A's lookup finishes last, 1
    /// != 2 and A's result is dropped.
    /// </summary>
    private int _securityResolveVersion;

    public OptionTargetTrendChartWidget()
    {
        MinWidth = 0;
        MinHeight = 0;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        // The inner chart opens on the trend period, so whatever target is resolved is shown as a
        // trend chart.
        _comboChart.SetInitialPeriod(Periods.trend.Key);
        Content = _comboChart;
    }

    public event System.EventHandler WidgetConfigChanged
    {
        add => _comboChart.WidgetConfigChanged += value;
        remove => _comboChart.WidgetConfigChanged -= value;
    }

    public Security security
    {
        get => _security;
        set
        {
            // Assigning an equal security neither resolves again nor restarts the inner chart's
            // feed.
            if (value == _security)
            {
                return;
            }
            _security = value;
            var version = System.Threading.Interlocked.Increment(ref _securityResolveVersion);
            // The task is not awaited. ApplyTargetSecurityAsync catches and logs its own
            // exceptions, so failures do not escape unobserved.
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
        base.RegisterLinkage();
        _comboChart.RegisterLinkage();
    }

    public override void UnregisterLinkage()
    {
        // Unregisters in the reverse order of RegisterLinkage: the inner chart first, then the
        // base.
        _comboChart.UnregisterLinkage();
        base.UnregisterLinkage();
    }

    public override void MarketInitial(string market)
    {
        _comboChart.MarketInitial(market);
    }

    public override void Dispose()
    {
        _comboChart.Dispose();
        base.Dispose();
    }

    public IEnumerable<object> GetPanelMenuItems(DiyPanelMenuContext context)
    {
        return _comboChart.GetPanelMenuItems(context);
    }

    public Avalonia.Controls.Control? GetPanelTopRightOverlay(DiyPanelMenuContext context)
    {
        return _comboChart.GetPanelTopRightOverlay(context);
    }

    public Avalonia.Controls.Control? GetPanelTitleOverlay()
    {
        return _comboChart.GetPanelTitleOverlay();
    }

    public event System.Action<string>? TitleChanged
    {
        add => _comboChart.TitleChanged += value;
        remove => _comboChart.TitleChanged -= value;
    }

    public string CurrentTitle => _comboChart.CurrentTitle;

    public bool IsRuntimeTitleDisplayedByHost
    {
        get => _comboChart.IsRuntimeTitleDisplayedByHost;
        set => _comboChart.IsRuntimeTitleDisplayedByHost = value;
    }

    public string CaptureWidgetConfigJson()
    {
        return _comboChart.CaptureWidgetConfigJson();
    }

    public void RestoreWidgetConfigJson(string json)
    {
        _comboChart.RestoreWidgetConfigJson(json);
    }

    public void RefreshChartPreferences()
    {
        _comboChart.RefreshChartPreferences();
    }

    public string WidgetTypeKey => WidgetKeys.OptionTargetTrendChart;
    public string InstanceHint => _comboChart.InstanceHint;

    public string GetAIStateJson()
    {
        // If the inner state cannot be parsed into an object, a minimal state is returned with
        // only the widget type and no recommended actions. Otherwise the inner chart's widgetType
        // is overwritten so the state reports this widget's key.
        var inner = JsonHelper.ParseObject(_comboChart.GetAIStateJson());
        if (inner == null)
        {
            return JsonHelper.SerializeObjectByModel(new
            {
                widgetType = WidgetTypeKey,
                recommendedActions = System.Array.Empty<string>()
            });
        }
        inner["widgetType"] = WidgetTypeKey;
        return JsonHelper.SerializeObjectByModel(inner);
    }

    public bool TryApplyAIConfig(string key, string value, out string message)
    {
        return _comboChart.TryApplyAIConfig(key, value, out message);
    }

    private async Task ApplyTargetSecurityAsync(Security optionSecurity, int resolveVersion)
    {
        try
        {
            var targetSecurity = await ResolveTargetSecurityAsync(optionSecurity);
            // A newer assignment made during the await makes this result stale, so it is discarded
            // without touching the chart.
            if (resolveVersion != _securityResolveVersion)
            {
                return;
            }
            // The security is set before RestartDataFeed so the restarted feed uses the new
            // target. Off the UI thread, the same two steps are marshalled through the dispatcher.
            if (Dispatcher.UIThread.CheckAccess())
            {
                _comboChart.security = targetSecurity;
                _comboChart.RestartDataFeed();
                return;
            }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _comboChart.security = targetSecurity;
                _comboChart.RestartDataFeed();
            });
        }
        catch (System.Exception ex)
        {
            // Errors are only logged, because the caller discards the task.
            LogHelper.Quote.LogError($"[OptionTargetTrendChartWidget] ApplyTargetSecurityAsync failed: {ex}");
        }
    }

    private async Task<Security> ResolveTargetSecurityAsync(Security optionSecurity)
    {
        // Null or bad input resolves to BadSecurity. A security outside an option market is
        // returned as its own target.
        if (Security.IsNullOrBad(optionSecurity))
        {
            return Security.BadSecurity;
        }
        if (!optionSecurity.Market.IsOption())
        {
            return optionSecurity;
        }
        // The lock is released before the catalog await. Two concurrent resolutions of the same
        // option may therefore both query the catalog, and the later write replaces the earlier
        // cache entry.
        lock (_targetCacheLock)
        {
            if (_targetSecurityCache.TryGetValue(optionSecurity, out var cachedTargetSecurity))
            {
                return cachedTargetSecurity;
            }
        }
        var targetSecurity = await OptionSecurityCatalog.GetTargetSecurityAsync(optionSecurity);
        lock (_targetCacheLock)
        {
            // The indexer is used rather than Add, so a duplicate key written by a concurrent
            // resolution overwrites instead of throwing.
            _targetSecurityCache[optionSecurity] = targetSecurity;
        }
        return targetSecurity;
    }
}
