/*
 * Builds the runtime object for one chart indicator. It tries a plugin-backed runtime first and a
 * formula-engine runtime second. TryCreate asks the accessor for the special-indicator factory on
 * every call, so a factory supplied later is picked up. Encrypted source is resolved before the
 * formula engine sees the model. Every failing path returns false with an
 * IndicatorActivationFailure saying why.
 */
using GalvaRia.Business.Backtest;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

internal sealed class ChartIndicatorRuntimeFactory
{
    /// <summary>
    /// Read on each TryCreate call. It may yield null, which only matters for the plugin fallback
    /// at the end.
    /// </summary>
    private readonly Func<ISpecialIndicatorFactory?> _specialFactoryAccessor;

    public ChartIndicatorRuntimeFactory(Func<ISpecialIndicatorFactory?> specialFactoryAccessor)
    {
        _specialFactoryAccessor = specialFactoryAccessor;
    }

    public bool TryCreate(
        IChartIndicatorRuntimeHost host,
        string indicatorId,
        IndicatorModel model,
        out IChartIndicatorRuntime? runtime,
        out IndicatorActivationFailure? failure)
    {
        runtime = null;
        failure = null;
        ISpecialIndicatorFactory? specialFactory = _specialFactoryAccessor();
        // If the factory recognises the ID but returns no plugin, this is not a failure: control
        // falls through to the source and formula checks.
        if (specialFactory is not null && specialFactory.IsSpecialIndicator(indicatorId))
        {
            ISpecialIndicatorPlugin? specialPlugin = specialFactory.Create(indicatorId);
            if (specialPlugin is not null)
            {
                runtime = new SpecialIndicatorRuntime(
                    host, specialFactory, indicatorId, model, specialPlugin);
                return true;
            }
        }

        IndicatorModel executableModel = model;
        // The decrypted model replaces the original for the formula path only. Both
        // special-runtime branches still receive the caller's model.
        if (model.SourceCodeEncrypt
            && !IndicatorSourceCodeResolver.TryResolveForExecution(model, out executableModel!, out string? blockReason))
        {
            failure = new IndicatorActivationFailure(
                IndicatorActivationFailureKind.SourceDecryptionFailed, blockReason!);
            return false;
        }

        if (executableModel.NeedsParsing)
        {
            // The engine is disposed on init failure because no runtime has taken it yet. On
            // success it goes to the FormulaIndicatorRuntime.
            FormulaEngine engine = new();
            if (!engine.Initialize(executableModel))
            {
                failure = new IndicatorActivationFailure(
                    engine.LastInitializationFailureKind.GetValueOrDefault(),
                    "指标引擎初始化失败: " + executableModel.Name);
                engine.Dispose();
                return false;
            }

            runtime = new FormulaIndicatorRuntime(host, indicatorId, executableModel, engine);
            return true;
        }

        // Reached only for models that need no parsing. These can only come from the plugin
        // factory, so a missing factory or plugin is reported as Unavailable.
        if (specialFactory is null)
        {
            failure = new IndicatorActivationFailure(
                IndicatorActivationFailureKind.Unavailable,
                "特殊指标工厂未注入: " + model.Name);
            return false;
        }

        ISpecialIndicatorPlugin? plugin = specialFactory.Create(indicatorId);
        if (plugin is null)
        {
            failure = new IndicatorActivationFailure(
                IndicatorActivationFailureKind.Unavailable,
                "未找到特殊指标实现: " + model.Name);
            return false;
        }

        runtime = new SpecialIndicatorRuntime(host, specialFactory, indicatorId, model, plugin);
        return true;
    }
}
