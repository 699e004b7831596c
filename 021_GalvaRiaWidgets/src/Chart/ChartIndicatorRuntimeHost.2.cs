/*
 * Carries out the chart-side work for indicator runtimes. It attaches, replaces, refreshes and
 * removes formula engines and special plugins on the chart surface, and manages their title bars
 * on the mask overlay. Structural changes run inside the injected mutateFormulaState callback.
 * Recalculation holds the shared formulaCalculationSync lock only around the engine computation.
 * Each operation branches on isMain: main-chart indicators go through the surface's main-indicator
 * methods, and the rest through SubChartManager, the plugin host and layout notification. Header
 * methods read the security through the accessor at call time, so digits and backtest visibility
 * follow the chart's current security.
 */
using Avalonia.Controls;
using GalvaRia.Business.CodeDecimal;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

internal sealed class ChartIndicatorRuntimeHost : IChartIndicatorRuntimeHost
{
    private readonly IChartIndicatorSurface _surface;
    private readonly ElementMaskOverlay _overlay;
    private readonly Action<Action> _mutateFormulaState;
    /// <summary>
    /// Lock object supplied by the owner. It is held here only while an engine recalculates, so
    /// anything else locking on it is serialised with that work.
    /// </summary>
    private readonly object _formulaCalculationSync;
    private readonly Action<string> _openIndicatorSettings;
    private readonly Action<string, bool> _onIndicatorToggled;
    private readonly Func<Security> _securityAccessor;

    public ChartIndicatorRuntimeHost(
        IChartIndicatorSurface surface,
        ElementMaskOverlay overlay,
        Action<Action> mutateFormulaState,
        object formulaCalculationSync,
        Action<string> openIndicatorSettings,
        Action<string, bool> onIndicatorToggled,
        Func<Security> securityAccessor)
    {
        // Every dependency is required. A null argument throws ArgumentNullException at
        // construction rather than on first use.
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _mutateFormulaState = mutateFormulaState
            ?? throw new ArgumentNullException(nameof(mutateFormulaState));
        _formulaCalculationSync = formulaCalculationSync
            ?? throw new ArgumentNullException(nameof(formulaCalculationSync));
        _openIndicatorSettings = openIndicatorSettings
            ?? throw new ArgumentNullException(nameof(openIndicatorSettings));
        _onIndicatorToggled = onIndicatorToggled
            ?? throw new ArgumentNullException(nameof(onIndicatorToggled));
        _securityAccessor = securityAccessor
            ?? throw new ArgumentNullException(nameof(securityAccessor));
    }

    public bool HasData => _surface.DataCount > 0;

    public void AttachFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain)
    {
        // For the main-chart calls here and in the replace methods, the last argument is true
        // unless the model's attached type is Separate.
        _mutateFormulaState(() =>
        {
            if (isMain)
                _surface.AddMainIndicator(indicatorId, engine, model.EffectiveAttachedType != IndicatorAttachedTypes.Separate);
            else
            {
                // A new sub-chart changes the pane layout, so the surface is told to re-layout.
                // Replacing an engine keeps the pane and skips this step.
                _surface.SubChartManager.AddSubChart(indicatorId, model.Name, engine);
                _surface.NotifyLayoutChanged();
            }
        });
    }

    public void ReplaceFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
                _surface.ReplaceMainIndicator(indicatorId, engine, model.EffectiveAttachedType != IndicatorAttachedTypes.Separate);
            else
                _surface.SubChartManager.ReplaceEngine(indicatorId, engine);
        });
    }

    public void RefreshFormulaRuntime(string indicatorId, FormulaEngine engine, bool isMain)
    {
        // With no bars on the surface there is nothing to compute. The stored results keep their
        // previous values and nothing repaints.
        if (!HasData)
            return;

        FormulaResult result;
        // Only the computation holds the lock. Publishing the result and refreshing the indicators
        // happen after the lock is released.
        lock (_formulaCalculationSync)
        {
            result = _surface.RecalculateEngine(engine);
        }

        if (isMain)
            _surface.UpdateMainIndicatorResult(indicatorId, result);
        else
            _surface.SubChartManager.UpdateResult(indicatorId, result, false);

        _surface.RefreshIndicators();
    }

    public void AttachSpecialRuntime(string indicatorId, IndicatorModel model, ISpecialIndicatorPlugin plugin, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
                _surface.AddMainSpecialIndicator(indicatorId, plugin, model.EffectiveAttachedType != IndicatorAttachedTypes.Separate);
            else
            {
                // Sub-chart plugins are registered with the surface and told their data changed
                // straight away, before the layout notification. Main-chart plugins are handled
                // entirely by AddMainSpecialIndicator.
                _surface.SubChartManager.AddSubChart(indicatorId, model.Name, plugin);
                _surface.RegisterPlugin(plugin);
                plugin.OnDataChanged();
                _surface.NotifyLayoutChanged();
            }
        });
    }

    public void ReplaceSpecialRuntime(
        string indicatorId,
        IndicatorModel model,
        ISpecialIndicatorPlugin oldPlugin,
        ISpecialIndicatorPlugin newPlugin,
        bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
                _surface.ReplaceMainSpecialIndicator(indicatorId, newPlugin, model.EffectiveAttachedType != IndicatorAttachedTypes.Separate);
            else
            {
                // The old plugin is unregistered before the new one is registered. The cast throws
                // InvalidCastException if a plugin does not implement IChartPlugin.
                _surface.PluginHost.Unregister((IChartPlugin)oldPlugin);
                _surface.SubChartManager.ReplaceSpecialPlugin(indicatorId, newPlugin);
                _surface.RegisterPlugin(newPlugin);
                newPlugin.OnDataChanged();
                _surface.RefreshIndicators();
            }
        });
    }

    public void RemoveRuntime(string indicatorId, ISpecialIndicatorPlugin? specialPlugin, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
                _surface.RemoveMainIndicator(indicatorId);
            else
            {
                _surface.SubChartManager.RemoveSubChart(indicatorId);
                // Formula sub-charts pass null here, so only plugin-backed sub-charts touch the
                // plugin host.
                if (specialPlugin is not null)
                    _surface.PluginHost.Unregister((IChartPlugin)specialPlugin);
                _surface.NotifyLayoutChanged();
            }
        });
    }

    public void AddHeader(string indicatorId, IndicatorModel model, bool isMain)
    {
        List<IndicatorParamModel> paramList = IndicatorParamModel.ParseFromJson(model.Params);
        bool showSettingsButton = HasIndicatorSettings(indicatorId, model);
        // Indicators without settings get a null callback, so the overlay receives null for the
        // settings action.
        Action<string>? openSettings = showSettingsButton ? _openIndicatorSettings : null;
        // The backtest closure reads the security again when clicked instead of capturing it now.
        // The owning window is null when the surface is not a Control hosted in a Window. The
        // boolean flag is true when the indicator type is SQUARE, in any letter case.
        Action? backtestAction = IndicatorBacktestLauncher.ShouldShow(model, _securityAccessor())
            ? () => IndicatorBacktestLauncher.Open(TopLevel.GetTopLevel(_surface as Control) as Avalonia.Controls.Window, _securityAccessor(), indicatorId, model, string.Equals(model.IndicatorType, "SQUARE", StringComparison.OrdinalIgnoreCase), "index")
            : null;
        if (isMain)
        {
            IndicatorTitleBar header = _overlay.AddMainIndicatorHeader(
                indicatorId, model.Name, paramList, () => _onIndicatorToggled(indicatorId, false),
                openSettings is null ? null : () => openSettings(indicatorId),
                onBacktest: backtestAction,
                valueDigit: ResolveTitleValueDigit(model, _securityAccessor()));
            header.InitializeLines(_surface.GetMainIndicatorResult(indicatorId));
            return;
        }

        // The overlay's returned index addresses its own title bar, and the sub-chart manager's
        // index is looked up separately. Title lines are seeded only when the manager reports an
        // index of 0 or more.
        int parentSubIndex = _overlay.AddSubChartHeader(
            indicatorId, model.Name, paramList, () => _onIndicatorToggled(indicatorId, false),
            openSettings is null ? null : () => openSettings(indicatorId),
            onBacktest: backtestAction,
            valueDigit: ResolveTitleValueDigit(model, _securityAccessor()));
        int subIndex = _surface.SubChartManager.GetSubIndexForIndicator(indicatorId);
        if (subIndex >= 0)
            _overlay.InitializeTitleBarLines(parentSubIndex, _surface.SubChartManager.GetFormulaResultForSubIndex(subIndex));
    }

    internal static bool HasIndicatorSettings(string indicatorId, IndicatorModel model)
    {
        // Only the two position indicators report no settings. Every other ID, including unknown
        // ones, reports true.
        if (indicatorId == IndicatorIds.CandlePositionIndicatorId
            || indicatorId == IndicatorIds.TrendPositionIndicatorId)
            return false;

        return true;
    }

    public void UpdateHeader(string indicatorId, IndicatorModel model, bool isMain)
    {
        List<IndicatorParamModel> paramList = IndicatorParamModel.ParseFromJson(model.Params);
        if (isMain)
        {
            // A missing header is skipped without error, so calling this before AddHeader has no
            // effect.
            IndicatorTitleBar? header = _overlay.FindMainIndicatorTitleBar(indicatorId);
            header?.UpdateTitle(model.Name, paramList, ResolveTitleValueDigit(model, _securityAccessor()));
            if (header is not null)
                header.SetBacktestButtonVisible(IndicatorBacktestLauncher.ShouldShow(model, _securityAccessor()));
            return;
        }

        IndicatorTitleBar? titleBar = _overlay.FindTitleBar(indicatorId);
        titleBar?.UpdateTitle(model.Name, paramList, ResolveTitleValueDigit(model, _securityAccessor()));
        if (titleBar is not null)
            titleBar.SetBacktestButtonVisible(IndicatorBacktestLauncher.ShouldShow(model, _securityAccessor()));
    }

    internal void UpdateBacktestButtonVisibility(IReadOnlyList<IChartIndicatorRuntime> runtimes)
    {
        // A null list throws. Runtimes whose title bar cannot be found are skipped rather than
        // treated as errors.
        ArgumentNullException.ThrowIfNull(runtimes);
        foreach (IChartIndicatorRuntime item in runtimes)
        {
            IndicatorTitleBar? header = item.IsMain
                ? _overlay.FindMainIndicatorTitleBar(item.IndicatorId)
                : _overlay.FindTitleBar(item.IndicatorId);
            if (header is null)
                continue;

            header.SetBacktestButtonVisible(IndicatorBacktestLauncher.ShouldShow(item.Model, _securityAccessor()));
        }
    }

    internal static int ResolveTitleValueDigit(IndicatorModel model, Model.Security security)
    {
        // An explicit model digit wins: Digit 2 gives 2 whatever the security. For Digit -1, a
        // null or bad security gives -1; otherwise the result is the security's display digits.
        if (model.Digit >= 0)
            return model.Digit;

        if (security is null || Model.Security.IsNullOrBad(security))
            return -1;

        return (int)CodeDecimalHelper.ResolveDisplayDigits(security);
    }

    public void RemoveHeader(string indicatorId, bool isMain)
    {
        if (isMain)
            _overlay.RemoveMainIndicatorHeader(indicatorId);
        else
            _overlay.RemoveSubChartHeader(indicatorId);
    }
}
