/*
 * Carries out lifecycle requests from indicator runtimes against the chart control. Formula
 * engines and special plugins are attached, replaced or removed either on the main pane or as
 * sub-charts, and their title bars are added, updated and removed on the overlay. Structural
 * changes are wrapped in the control's mutation delegate, and recalculation runs under the shared
 * lock object. The security is read through the accessor at each use, so digits and backtest
 * buttons follow the current security.
 */
using GalvaRia.Business.CodeDecimal;
using System.Collections.Generic;
using GalvaRia.Interface.Chart;
using GalvaRia.Model;
using Avalonia.Controls;
using GalvaRia.UI.Controls;
using System.Linq;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// KlineChartControl 提供的长期 runtime 宿主。
/// 本类只负责把 runtime 生命周期动作委派回控件。
/// </summary>
internal sealed class ChartIndicatorRuntimeHost : IChartIndicatorRuntimeHost
{
    /// <summary>
    /// Every dependency is required; a null argument throws at construction instead of on a later
    /// lifecycle call.
    /// </summary>
    public ChartIndicatorRuntimeHost(IChartIndicatorSurface surface, ElementMaskOverlay overlay, Action<Action> mutateFormulaState, object formulaCalculationSync, Action<string> openIndicatorSettings, Action<string, bool> onIndicatorToggled, Func<Security> securityAccessor)
    {
        _surface = surface ?? throw new ArgumentNullException(nameof(surface));
        _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
        _mutateFormulaState = mutateFormulaState ?? throw new ArgumentNullException(nameof(mutateFormulaState));
        _formulaCalculationSync = formulaCalculationSync ?? throw new ArgumentNullException(nameof(formulaCalculationSync));
        _openIndicatorSettings = openIndicatorSettings ?? throw new ArgumentNullException(nameof(openIndicatorSettings));
        _onIndicatorToggled = onIndicatorToggled ?? throw new ArgumentNullException(nameof(onIndicatorToggled));
        _securityAccessor = securityAccessor ?? throw new ArgumentNullException(nameof(securityAccessor));
    }

    /// <summary>
    /// RefreshFormulaRuntime returns early while the surface has no bars, so an engine is not
    /// recalculated over empty data.
    /// </summary>
    public bool HasData => _surface.DataCount > 0;

    private readonly IChartIndicatorSurface _surface;
    private readonly ElementMaskOverlay _overlay;
    /// <summary>
    /// Structural changes to main indicators and sub-charts are handed to this delegate as one
    /// closure, so the control decides how each mutation is applied.
    /// </summary>
    private readonly Action<Action> _mutateFormulaState;
    /// <summary>
    /// Lock object supplied by the control; RefreshFormulaRuntime holds it only around
    /// RecalculateEngine.
    /// </summary>
    private readonly object _formulaCalculationSync;
    private readonly Action<string> _openIndicatorSettings;
    private readonly Action<string, bool> _onIndicatorToggled;
    private readonly Func<Security> _securityAccessor;

    public void AttachFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
            {
                // A model whose EffectiveAttachedType is 1 is added without taking part in the
                // price axis range, and any other value includes it; the replace paths use the
                // same rule.
                _surface.AddMainIndicator(indicatorId, engine, includeInPriceAxis: model.EffectiveAttachedType != 1);
                return;
            }

            _surface.SubChartManager.AddSubChart(indicatorId, model.Name, engine);
            // Only the sub-chart path notifies a layout change, since it adds a pane; the main
            // path has already returned.
            _surface.NotifyLayoutChanged();
        });
    }

    public void ReplaceFormulaRuntime(string indicatorId, IndicatorModel model, FormulaEngine engine, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
            {
                _surface.ReplaceMainIndicator(indicatorId, engine, includeInPriceAxis: model.EffectiveAttachedType != 1);
                return;
            }

            // Replacing swaps the engine inside the existing sub-chart, so no layout notification
            // is sent.
            _surface.SubChartManager.ReplaceEngine(indicatorId, engine);
        });
    }

    public void RefreshFormulaRuntime(string indicatorId, FormulaEngine engine, bool isMain)
    {
        if (!HasData) return;

        FormulaResult? result;
        // Only the recalculation is locked; storing the result and repainting run after the lock
        // is released.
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

    public void AttachSpecialRuntime(string indicatorId, IndicatorModel model, Interface.Chart.ISpecialIndicatorPlugin plugin, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
            {
                _surface.AddMainSpecialIndicator(indicatorId, plugin, includeInPriceAxis: model.EffectiveAttachedType != 1);
                return;
            }

            _surface.SubChartManager.AddSubChart(indicatorId, model.Name, plugin);
            _surface.RegisterPlugin(plugin);
            // After registration, OnDataChanged is raised once directly, so a plugin attached
            // while data is already loaded is notified of it.
            plugin.OnDataChanged();
            _surface.NotifyLayoutChanged();
        });
    }

    public void ReplaceSpecialRuntime(string indicatorId, IndicatorModel model, Interface.Chart.ISpecialIndicatorPlugin? oldPlugin, Interface.Chart.ISpecialIndicatorPlugin newPlugin, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
            {
                _surface.ReplaceMainSpecialIndicator(indicatorId, newPlugin, includeInPriceAxis: model.EffectiveAttachedType != 1);
                return;
            }

            // In the sub-chart path the old plugin is unregistered before the new one is placed
            // and registered, so the two are never registered together. The pane stays, so
            // indicators are refreshed instead of a layout change being notified.
            _surface.PluginHost.Unregister(oldPlugin!);
            _surface.SubChartManager.ReplaceSpecialPlugin(indicatorId, newPlugin);
            _surface.RegisterPlugin(newPlugin);
            newPlugin.OnDataChanged();
            _surface.RefreshIndicators();
        });
    }

    public void RemoveRuntime(string indicatorId, Interface.Chart.ISpecialIndicatorPlugin? specialPlugin, bool isMain)
    {
        _mutateFormulaState(() =>
        {
            if (isMain)
            {
                _surface.RemoveMainIndicator(indicatorId);
                return;
            }

            _surface.SubChartManager.RemoveSubChart(indicatorId);
            // Formula sub-charts pass null and have nothing to unregister; main indicators skip
            // this step entirely.
            if (specialPlugin != null) _surface.PluginHost.Unregister(specialPlugin);
            _surface.NotifyLayoutChanged();
        });
    }

    public void AddHeader(string indicatorId, IndicatorModel model, bool isMain)
    {
        var parameters = IndicatorParamModel.ParseFromJson(model.Params);
        var hasSettings = HasIndicatorSettings(indicatorId, model);
        // The settings callback is dropped for ids that HasIndicatorSettings rejects, so their
        // headers get no settings action.
        Action<string>? openFn = hasSettings ? _openIndicatorSettings : null;
        // Button visibility is decided with the security current at this call, while the click
        // handler reads the security again when pressed. If the surface is not an Avalonia
        // Control, the cast yields null for the window.
        Action? backtestFn = IndicatorBacktestLauncher.ShouldShow(model, _securityAccessor())
            ? () => IndicatorBacktestLauncher.Open(
                TopLevel.GetTopLevel(_surface as Control) as Window,
                _securityAccessor(),
                indicatorId,
                model,
                string.Equals(model.IndicatorType, "SQUARE", StringComparison.OrdinalIgnoreCase),
                "index")
            : null;

        if (isMain)
        {
            // The new main header's lines are filled at once from the surface's current main
            // result for this id.
            _overlay.AddMainIndicatorHeader(
                    indicatorId,
                    model.Name,
                    parameters,
                    onClose: () => _onIndicatorToggled(indicatorId, false),
                    onSettings: openFn != null ? () => openFn(indicatorId) : null,
                    onBacktest: backtestFn,
                    configuredDigit: ResolveTitleValueDigit(model, _securityAccessor()))
                .InitializeLines(_surface.GetMainIndicatorResult(indicatorId));
            return;
        }

        var subIndex = _overlay.AddSubChartHeader(
                indicatorId,
                model.Name,
                parameters,
                onClose: () => _onIndicatorToggled(indicatorId, false),
                onSettings: openFn != null ? () => openFn(indicatorId) : null,
                onBacktest: backtestFn,
                configuredDigit: ResolveTitleValueDigit(model, _securityAccessor()));
        // The overlay's header index addresses the title bar and the manager's sub index addresses
        // the stored result, and the two are kept apart. A negative manager index leaves the
        // header without initial lines.
        var actualSubIndex = _surface.SubChartManager.GetSubIndexForIndicator(indicatorId);
        if (actualSubIndex >= 0)
            _overlay.InitializeTitleBarLines(subIndex, _surface.SubChartManager.GetFormulaResultForSubIndex(actualSubIndex));
    }

    /// <summary>
    /// Only the candle position and trend position indicators report no settings; the model is not
    /// consulted.
    /// </summary>
    internal static bool HasIndicatorSettings(string indicatorId, IndicatorModel model)
    {
        if (indicatorId == IndicatorIds.CandlePositionIndicatorId ||
            indicatorId == IndicatorIds.TrendPositionIndicatorId)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// A title bar that is not found is skipped silently by the null-conditional calls.
    /// </summary>
    public void UpdateHeader(string indicatorId, IndicatorModel model, bool isMain)
    {
        var parameters = IndicatorParamModel.ParseFromJson(model.Params);
        if (isMain)
        {
            var titleBar = _overlay.FindMainIndicatorTitleBar(indicatorId);
            titleBar?.UpdateTitle(model.Name, parameters, ResolveTitleValueDigit(model, _securityAccessor()));
            titleBar?.SetBacktestButtonVisible(IndicatorBacktestLauncher.ShouldShow(model, _securityAccessor()));
        }
        else
        {
            var titleBar = _overlay.FindTitleBar(indicatorId);
            titleBar?.UpdateTitle(model.Name, parameters, ResolveTitleValueDigit(model, _securityAccessor()));
            titleBar?.SetBacktestButtonVisible(IndicatorBacktestLauncher.ShouldShow(model, _securityAccessor()));
        }
    }

    /// <summary>
    /// Reruns UpdateHeader for each runtime, so title, parameters, digit count and backtest button
    /// all follow the current security.
    /// </summary>
    internal void RefreshHeadersForSecurity(IReadOnlyList<IChartIndicatorRuntime> runtimes)
    {
        ArgumentNullException.ThrowIfNull(runtimes);
        foreach (var runtime in runtimes) UpdateHeader(runtime.IndicatorId, runtime.Model, runtime.IsMain);
    }

    /// <summary>
    /// Shows or hides only the backtest button of each runtime's title bar for the current
    /// security.
    /// </summary>
    internal void UpdateBacktestButtonVisibility(IReadOnlyList<IChartIndicatorRuntime> runtimes)
    {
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

    /// <summary>
    /// Returns the decimal digit count for title values, or -1. A non-negative model.Digit is used
    /// unless the indicator is candle MA or candle MACD and the security's display digits are
    /// larger. Digit 2 with display digits 3 gives 3 for those two indicators and 2 for others.
    /// With Digit below zero, the security's display digits are used for any indicator, and a null
    /// or bad security gives -1.
    /// </summary>
    internal static int ResolveTitleValueDigit(IndicatorModel model, Security? security)
    {
        var codeDec = security != null && Security.IsGood(security)
            && (model.IndicatorId == IndicatorIds.CandleMaIndicatorId || model.IndicatorId == IndicatorIds.CandleMacdIndicatorId)
                ? (int)CodeDecimalHelper.ResolveDisplayDigits(security)
                : -1;
        if (model.Digit >= 0)
            return Math.Max(model.Digit, codeDec);

        if (security == null || Security.IsNullOrBad(security))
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
