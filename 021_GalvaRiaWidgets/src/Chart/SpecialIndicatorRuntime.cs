using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// Wraps one built-in or external special indicator and keeps both drawing surfaces in sync.
/// </summary>
/// <param name="host">The chart state that owns buffers and drawing.</param>
/// <param name="specialFactory">The plugin factory used when the model is rebuilt.</param>
/// <param name="indicatorId">The stable identifier used in chart state.</param>
/// <param name="model">The indicator model currently assigned to this runtime.</param>
/// <param name="plugin">The special-indicator implementation created by the factory.</param>
internal sealed class SpecialIndicatorRuntime(
    IChartIndicatorRuntimeHost host,
    ISpecialIndicatorFactory specialFactory,
    string indicatorId,
    IndicatorModel model,
    ISpecialIndicatorPlugin plugin) : IChartIndicatorRuntime
{
    private readonly IChartIndicatorRuntimeHost _host = host;
    private readonly ISpecialIndicatorFactory _specialFactory = specialFactory;
    private ISpecialIndicatorPlugin _plugin = plugin;

    /// <inheritdoc />
    public string IndicatorId { get; } = indicatorId;

    /// <inheritdoc />
    public IndicatorModel Model { get; private set; } = model;

    /// <inheritdoc />
    public bool IsMain => Model.IsMain;

    /// <inheritdoc />
    public bool IsSpecialRuntime => true;

    /// <inheritdoc />
    public void Attach()
    {
        _host.AttachSpecialRuntime(IndicatorId, Model, _plugin, IsMain);
        _host.AddHeader(IndicatorId, Model, IsMain);
    }

    /// <inheritdoc />
    public void Detach()
    {
        _host.RemoveRuntime(IndicatorId, _plugin, IsMain);
        _host.RemoveHeader(IndicatorId, IsMain);
    }

    /// <inheritdoc />
    public bool TryRebuild(IndicatorModel model, out string? errorMessage)
    {
        errorMessage = null;
        // The factory is keyed by the indicator id, not the new model, so a rebuild yields the
        // same kind of plugin.
        var nextPlugin = _specialFactory.Create(IndicatorId);
        if (nextPlugin is null)
        {
            errorMessage = "未找到特殊指标实现: " + model.Name;
            return false;
        }

        var wasMain = IsMain;
        // A pane change requires removing from the old pane and attaching to the new one.
        // Otherwise the host swaps the old plugin for the new one in place.
        if (wasMain != model.IsMain)
        {
            _host.RemoveRuntime(IndicatorId, _plugin, wasMain);
            _host.AttachSpecialRuntime(IndicatorId, model, nextPlugin, model.IsMain);
        }
        else
        {
            _host.ReplaceSpecialRuntime(IndicatorId, model, _plugin, nextPlugin, wasMain);
        }

        // IsMain reads Model, so the header branch below compares the old placement (wasMain) with
        // the new model.
        _plugin = nextPlugin;
        Model = model;
        if (wasMain != IsMain)
        {
            _host.RemoveHeader(IndicatorId, wasMain);
            _host.AddHeader(IndicatorId, Model, IsMain);
        }
        else
        {
            _host.UpdateHeader(IndicatorId, Model, IsMain);
        }
        return true;
    }

    /// <inheritdoc />
    public Task RefreshExternalDataAsync(IIndicatorDataFeedContext context, CancellationToken cancellationToken) =>
        _plugin is IAsyncIndicatorDataFeeder feeder
            ? feeder.RefreshAsync(context, cancellationToken)
            : Task.CompletedTask;
}
