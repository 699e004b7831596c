/*
 * Saves Pine-language indicators to the current account's local custom indicator directory.
 * Preflight and save share ValidateLocalPine, so both reject the same inputs with the same
 * message. A save then resolves the account, builds the model with the editor's builder, writes
 * it, registers it, clears old parameter overrides when it replaces an indicator, and publishes
 * the completed save.
 */
using GalvaRia.Business.Paths;
using GalvaRia.Interface.Chart;
using GalvaRia.Logging;
using GalvaRia.Model.Indicator;
using GalvaRia.Widgets.Chart.IndicatorEditor;

namespace GalvaRia.Widgets.Chart;

/// <summary>Local Pine indicators, written by the assistant rather than the MYLANGUAGE editor.</summary>
public sealed partial class IndicatorCatalogService
{
    private const string PineSourceCodeLanguage = "PINE";

    /// <summary>
    /// A replaced id must name an existing local Pine indicator. The name and code follow the
    /// editor's rules: a valid name that no other indicator or group uses, and non-blank code.
    /// </summary>
    public string? PreflightLocalPineIndicator(string? indicatorId, string name, string sourceCode, bool overlay)
        => ValidateLocalPine(indicatorId, name, sourceCode, out _, out _);

    /// <summary>
    /// Validation and account failures come back as an unsuccessful result, while cancellation and
    /// write failures are thrown to the caller.
    /// </summary>
    public async Task<IndicatorEditorSaveResult> SaveLocalPineIndicatorAsync(
        string? indicatorId,
        string name,
        string sourceCode,
        bool overlay,
        CancellationToken cancellationToken = default)
    {
        EnsureNotDisposed();
        var error = ValidateLocalPine(indicatorId, name, sourceCode, out var validatedName, out var existingModel);
        if (error is not null)
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId ?? string.Empty, error);
        // Resolved before any model is built, so a missing account fails without writing anything.
        string accountOrUserName;
        try { accountOrUserName = ResolveAccount(); }
        catch (InvalidOperationException ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 解析 Pine 指标保存账户失败: error={ex.Message}");
            return new IndicatorEditorSaveResult(Succeeded: false, IndicatorId: indicatorId ?? string.Empty, "保存失败");
        }

        // A null id creates a new indicator; its prefix is the one ValidateLocalPine requires of a
        // replaced id, so this indicator can be replaced later.
        var id = indicatorId ?? $"custom-local-{Guid.NewGuid():N}";
        var code = NormalizeEditorText(sourceCode);
        var request = new IndicatorEditorSaveRequest(id, validatedName, string.Empty, overlay, code,
            SourceCodeLanguage: PineSourceCodeLanguage);
        var model = BuildEditorModel(request, existingModel, id, validatedName, code, PineSourceCodeLanguage, false);
        // Forces local-only, non-draft state whatever the builder copied from the existing model.
        model.IsCloudSync = 0;
        model.IsDraft = false;
        cancellationToken.ThrowIfCancellationRequested();
        await PersistEditorModelAsync(model, AppPaths.GetCustomIndicatorDir(accountOrUserName), cancellationToken).ConfigureAwait(false);
        // Registered only after the write succeeds, since a thrown write skips this line.
        IndicatorConfig.RegisterUserModel(model);
        // As with an editor save, parameter overrides of the old code no longer apply.
        if (existingModel is not null && !ChartPreferenceService.Shared.RemoveIndicatorParameterOverrides(id))
        {
            LogHelper.Quote.LogWarn($"[IndicatorCatalogService] 清理 Pine 指标旧参数覆盖失败: indicator={id}");
        }
        // Published last, once the model is both on disk and registered.
        PublishCompletedEditorSave(model, "pine-local-save");
        return new IndicatorEditorSaveResult(Succeeded: true, IndicatorId: id, Message: "应用成功", Version: model.Version);
    }

    private string? ValidateLocalPine(string? indicatorId, string name, string sourceCode,
        out string validatedName, out IndicatorModel? existingModel)
    {
        validatedName = string.Empty;
        existingModel = null;
        if (indicatorId is not null)
        {
            // Only ids with the locally generated prefix that pass IsSafePathSegment can be
            // replaced.
            if (!indicatorId.StartsWith("custom-local-", StringComparison.Ordinal) || !IsSafePathSegment(indicatorId))
                return "指标 ID 无效，无法保存。";
            existingModel = IndicatorConfig.GetIndicatorById(indicatorId);
            if (existingModel is null)
                return "指标不存在。";
            // The language comparison ignores case, so a stored "pine" also counts as Pine.
            if (!string.Equals(existingModel.SourceCodeLang, PineSourceCodeLanguage, StringComparison.OrdinalIgnoreCase))
                return "只能替换本地 Pine 指标。";
        }
        if (!IndicatorNameValidation.TryValidate(name, out validatedName, out var validationError))
            return validationError;
        if (string.IsNullOrWhiteSpace(sourceCode))
            return "指标代码为空";
        // Runs last and uses the validated name rather than the raw input; a new indicator passes
        // an empty id and a null model.
        if (HasIndicatorNameConflict(indicatorId ?? string.Empty, validatedName, existingModel))
            return "指标名称重复，请修改后再次保存。";
        return null;
    }
}
