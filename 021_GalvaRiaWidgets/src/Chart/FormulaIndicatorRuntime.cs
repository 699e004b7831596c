using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Owns the formula-engine instance that powers one formula-backed chart indicator.
/// </summary>
/// <param name="host">The chart state that owns the engine, buffers, and drawing.</param>
/// <param name="indicatorId">The stable identifier used in chart state and engine resources.</param>
/// <param name="model">The indicator model that currently owns this runtime slot.</param>
/// <param name="engine">The initialized engine instance for the model.</param>
internal sealed class FormulaIndicatorRuntime(
    IChartIndicatorRuntimeHost host,
    string indicatorId,
    IndicatorModel model,
    FormulaEngine engine) : IChartIndicatorRuntime
{
    private readonly IChartIndicatorRuntimeHost _host = host;
    private FormulaEngine _engine = engine;

    /// <inheritdoc />
    public string IndicatorId { get; } = indicatorId;

    /// <inheritdoc />
    public IndicatorModel Model { get; private set; } = model;

    /// <inheritdoc />
    public bool IsMain => Model.IsMain;

    /// <inheritdoc />
    public bool IsSpecialRuntime => false;

    /// <summary>
    /// Gets the currently active formula engine.
    /// </summary>
    public FormulaEngine Engine => _engine;

    /// <inheritdoc />
    public void Attach()
    {
        _host.AttachFormulaRuntime(IndicatorId, Model, _engine, IsMain);
        _host.RefreshFormulaRuntime(IndicatorId, _engine, IsMain);
        _host.AddHeader(IndicatorId, Model, IsMain);
    }

    /// <inheritdoc />
    public void Detach()
    {
        _host.RemoveRuntime(IndicatorId, null, IsMain);
        _host.RemoveHeader(IndicatorId, IsMain);
    }

    /// <inheritdoc />
    public bool TryRebuild(IndicatorModel model, out string? errorMessage)
    {
        // On failure the current engine, model and headers stay untouched, so the chart keeps
        // drawing the previous indicator.
        errorMessage = null;
        if (!IndicatorSourceCodeResolver.TryResolveForExecution(model, out var resolvedModel, out var sourceMessage))
        {
            errorMessage = sourceMessage;
            return false;
        }

        // A fresh engine is built and checked before anything is detached; a failed initialize
        // disposes only the new engine.
        var nextEngine = new FormulaEngine();
        if (!nextEngine.Initialize(resolvedModel))
        {
            nextEngine.Dispose();
            errorMessage = "指标引擎初始化失败: " + resolvedModel.Name;
            return false;
        }

        var previousEngine = _engine;
        var wasMain = IsMain;
        // Switching between main and sub pane cannot be done in place, so the runtime is removed
        // from the old pane and attached to the new one.
        if (wasMain != resolvedModel.IsMain)
        {
            _host.RemoveRuntime(IndicatorId, null, wasMain);
            _host.AttachFormulaRuntime(IndicatorId, resolvedModel, nextEngine, resolvedModel.IsMain);
        }
        else
        {
            _host.ReplaceFormulaRuntime(IndicatorId, resolvedModel, nextEngine, wasMain);
        }

        // Refresh targets the pane given by the resolved model, which is the new pane when the
        // placement changed.
        _host.RefreshFormulaRuntime(IndicatorId, nextEngine, resolvedModel.IsMain);
        // Model must be updated before the header branch, because IsMain now reads the new model
        // while wasMain keeps the old placement.
        Model = resolvedModel;
        _engine = nextEngine;
        if (wasMain != IsMain)
        {
            _host.RemoveHeader(IndicatorId, wasMain);
            _host.AddHeader(IndicatorId, Model, IsMain);
        }
        else
        {
            _host.UpdateHeader(IndicatorId, Model, IsMain);
        }

        // The old engine is disposed last, after the host no longer references it.
        previousEngine.Dispose();
        return true;
    }

    /// <inheritdoc />
    public Task RefreshExternalDataAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken) =>
        Task.CompletedTask;
}
