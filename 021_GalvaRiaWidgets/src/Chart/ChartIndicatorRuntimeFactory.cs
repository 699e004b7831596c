/*
 * Chooses and builds the runtime for one chart indicator. A special plugin is tried first when the
 * injected special factory recognizes the id. Otherwise an encrypted source is resolved, a model
 * that needs parsing gets an initialized formula engine, and any other model falls back to the
 * special factory. The factory accessor is called on every attempt, so a factory supplied after
 * construction is still seen.
 */
using GalvaRia.Interface.Chart;
using GalvaRia.Model;

namespace GalvaRia.Widgets.Chart;

internal sealed class ChartIndicatorRuntimeFactory
{
    private readonly Func<ISpecialIndicatorFactory?> _specialFactoryAccessor;

    public ChartIndicatorRuntimeFactory(Func<ISpecialIndicatorFactory?> specialFactoryAccessor) => _specialFactoryAccessor = specialFactoryAccessor;

    public bool TryCreate(IChartIndicatorRuntimeHost host, string indicatorId, IndicatorModel model, out IChartIndicatorRuntime? runtime, out IndicatorActivationFailure? failure)
    {
        runtime = null;
        failure = null;
        var specialFactory = _specialFactoryAccessor();
        if (specialFactory != null && specialFactory.IsSpecialIndicator(indicatorId))
        {
            var earlySpecialPlugin = specialFactory.Create(indicatorId);
            // A recognized id whose plugin Create returns null is not a failure here; it carries
            // on down the decrypt and parse path.
            if (earlySpecialPlugin != null) { runtime = new SpecialIndicatorRuntime(host, specialFactory, indicatorId, model, earlySpecialPlugin); return true; }
        }

        var activationModel = model;
        if (model.SourceCodeEncrypt && !IndicatorSourceCodeResolver.TryResolveForExecution(model, out activationModel, out var sourceDecryptError))
        {
            failure = new(IndicatorActivationFailureKind.SourceDecryptionFailed, sourceDecryptError);
            return false;
        }

        if (activationModel.NeedsParsing)
        {
            var engine = new FormulaEngine();
            if (!engine.Initialize(activationModel))
            {
                failure = new(engine.LastInitializationFailureKind.GetValueOrDefault(), $"指标引擎初始化失败: {activationModel.Name}");
                // The engine is disposed here because no runtime has taken ownership of it.
                engine.Dispose();
                return false;
            }
            runtime = new FormulaIndicatorRuntime(host, indicatorId, activationModel, engine);
            return true;
        }

        // Reached only by models that need no parsing; a null factory and a missing plugin both
        // report Unavailable.
        if (specialFactory == null) { failure = new(IndicatorActivationFailureKind.Unavailable, $"特殊指标工厂未注入: {model.Name}"); return false; }
        var specialPlugin = specialFactory.Create(indicatorId);
        if (specialPlugin == null) { failure = new(IndicatorActivationFailureKind.Unavailable, $"未找到特殊指标实现: {model.Name}"); return false; }
        runtime = new SpecialIndicatorRuntime(host, specialFactory, indicatorId, model, specialPlugin);
        return true;
    }
}
