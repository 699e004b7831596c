/*
 * Pre-parses an indicator's formula on a background thread and reports success, an error message
 * with its position, or the trade and notice function information found by the engine. The public
 * entry points differ only in whether expected initialization failures are logged and which engine
 * initializer runs. Checks run in a fixed order: source resolution, non-empty executable content,
 * language, then engine initialization, and the first failing check decides the result.
 */
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器公式预解析服务
/// </summary>
/// <remarks>
/// 用法：供编辑器在“预览分析”前快速拦截明显的语法问题，
/// 提前把错误提示给用户，而不是等到真正运行时才失败。
/// </remarks>
internal static class IndicatorEditorValidationService
{
    #region 公开成员
    /// <summary>
    /// 异步执行公式预解析
    /// </summary>
    /// <param name="model">指标编辑模型</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>公式预解析结果</returns>
    public static Task<IndicatorEditorValidationResult> ValidateAsync(
        IndicatorModel model,
        CancellationToken cancellationToken = default)
    {
        return ValidateAsync(model, suppressExpectedFailureLog: false, cancellationToken);
    }

    /// <summary>
    /// 异步执行实时编辑防抖预解析
    /// </summary>
    /// <param name="model">指标编辑模型</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>公式预解析结果</returns>
    public static Task<IndicatorEditorValidationResult> ValidateLiveAsync(
        IndicatorModel model,
        CancellationToken cancellationToken = default)
    {
        // The live path turns off warning logs for failed initialization and uses the diagnostics
        // initializer, which suits frequent debounced checks while typing.
        return ValidateAsync(model, suppressExpectedFailureLog: true, cancellationToken);
    }

    /// <summary>
    /// 异步执行公式预解析
    /// </summary>
    private static Task<IndicatorEditorValidationResult> ValidateAsync(
        IndicatorModel model,
        bool suppressExpectedFailureLog,
        CancellationToken cancellationToken)
    {
        // The null check runs before any task is created, so a null model throws to the caller
        // instead of producing a faulted task.
        ArgumentNullException.ThrowIfNull(model);

        // Validation runs on the copy returned by ShallowCopy rather than on the model instance
        // passed in by the caller.
        IndicatorModel modelSnapshot = model.ShallowCopy();

        // Passing the token to Task.Run lets an already cancelled token cancel the task before the
        // validation delegate starts.
        return Task.Run(() => Validate(modelSnapshot, suppressExpectedFailureLog, cancellationToken), cancellationToken);
    }
    #endregion

    #region 预解析
    /// <summary>
    /// 执行同步公式预解析
    /// </summary>
    private static IndicatorEditorValidationResult Validate(
        IndicatorModel model,
        bool suppressExpectedFailureLog,
        CancellationToken cancellationToken)
    {
        // This check sits outside the try block, so cancellation reaches the caller as a cancelled
        // task instead of being turned into a failure result.
        cancellationToken.ThrowIfCancellationRequested();

        // If the source cannot be resolved for execution, the resolver's diagnostic becomes the
        // message and the detail is left empty.
        if (!IndicatorSourceCodeResolver.TryResolveForExecution(
            model,
            out IndicatorModel resolvedModel,
            out string sourceCodeDiagnostic))
        {
            return new IndicatorEditorValidationResult(false, sourceCodeDiagnostic, string.Empty);
        }

        if (!IndicatorSourceCodeResolver.HasExecutableContent(resolvedModel.SourceCode))
            return new IndicatorEditorValidationResult(false, "指标代码为空", string.Empty);

        // A blank language is accepted, and any other value must equal MYLANGUAGE ignoring case,
        // so "mylanguage" passes while a different language name is rejected.
        if (!string.IsNullOrWhiteSpace(resolvedModel.SourceCodeLang) &&
            !string.Equals(resolvedModel.SourceCodeLang, "MYLANGUAGE", StringComparison.OrdinalIgnoreCase))
            return new IndicatorEditorValidationResult(false, "当前编辑器只支持麦语言指标。", string.Empty);

        try
        {
            using FormulaEngine engine = new();
            bool initialized = suppressExpectedFailureLog
                ? engine.InitializeForDiagnostics(resolvedModel)
                : engine.Initialize(resolvedModel);

            if (!initialized)
            {
                string lastError = engine.LastInitializationError;
                // The failure is logged only on the non-live path, but the result still carries
                // the engine's error either way.
                if (!suppressExpectedFailureLog)
                {
                    LogHelper.Quote.LogWarn(
                        $"[{nameof(IndicatorEditorValidationService)}] 公式预解析失败: " +
                        $"indicator={model.IndicatorId}, error={lastError}");
                }
                // An empty engine error falls back to a generic message, and the engine's error
                // line and column are passed on so that the failure can be located.
                return new IndicatorEditorValidationResult(
                    false,
                    string.IsNullOrWhiteSpace(lastError) ? "公式预解析失败" : lastError,
                    string.Empty,
                    ErrorLine: engine.LastInitializationErrorLine,
                    ErrorColumn: engine.LastInitializationErrorColumn);
            }

            return new IndicatorEditorValidationResult(
                true,
                "公式预解析通过。",
                "AnyCooker 已识别指标输出字段。",
                HasTradeFunction: engine.HasTradeFunction,
                NoticeFunctions: engine.NoticeFunctions);
        }
        catch (Exception ex)
        {
            // Exceptions are logged on both paths, and the user sees a generic retry message
            // instead of the exception text.
            LogHelper.Quote.LogWarn(
                $"[{nameof(IndicatorEditorValidationService)}] 公式预解析异常: " +
                $"indicator={model.IndicatorId}, error={ex.Message}");
            return new IndicatorEditorValidationResult(false, "公式预解析失败，请稍后重试。", string.Empty);
        }
    }
    #endregion
}
