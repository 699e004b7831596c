/*
 * Handles the editor's test-run button and decides what happens to a document's unsaved edits
 * before the caller proceeds. The run handler first clears the preview, any pending syntax check
 * and the error-line highlight. It then builds a model, validates it and runs a preview, reporting
 * each outcome through the status text. ResolveUnsavedChangesAsync returns true when the caller
 * may go on and false when it should stop.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Interactivity;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器窗口。
/// </summary>
internal sealed partial class IndicatorEditorWindow : GalvaRiaWindow
{
    #region Methods

    /// <summary>
    /// 运行时试运行当前指标。
    /// </summary>
    private async void OnRunIndicatorClicked(object? sender, RoutedEventArgs e)
    {
        // The handler is async void, so this catch is what keeps an exception from escaping it;
        // the exception is logged and a generic failure status is shown.
        try
        {
            HideIndicatorPreview();
            CancelSourceSyntaxValidation();
            _sourceEditor?.HighlightErrorLine(0);

            // A false return and a null model both stop here; only the status text's foreground
            // switches to the error brush, and its text is not set here.
            if (!TryBuildAnalysisModel(out IndicatorModel? analysisModel) || analysisModel is null)
            {
                TextBlockExtension.SetForegroundKey(_statusText, "Brush.StatusError100");
                return;
            }

            IndicatorEditorValidationResult? validationResult = await ValidateModelAsync(analysisModel, "测试");
            // Comparing with true treats a null result as a failure as well, but only a non-null
            // result has an ErrorLine to highlight.
            if (validationResult?.Succeeded != true)
            {
                if (validationResult is not null)
                {
                    _sourceEditor?.HighlightErrorLine(validationResult.ErrorLine);
                }

                return;
            }

            IndicatorEditorPreviewRunResult result = await RunIndicatorPreviewAsync(analysisModel);
            // A canceled preview returns without any status update, so the status text keeps
            // whatever it showed before.
            if (result.Canceled)
            {
                return;
            }

            if (!result.Succeeded)
            {
                ShowStatus($"测试失败：{result.ErrorMessage}", "Brush.StatusError100");
                return;
            }

            ShowStatus("测试通过。", "Brush.StatusSuccess100");
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"[IndicatorEditorWindow] 指标测试失败: indicator={_currentIndicatorId}, error={ex.Message}");
            ShowStatus("测试失败，请稍后重试。", "Brush.StatusError100");
        }
    }

    /// <summary>
    /// 处理文档未保存的更改。
    /// </summary>
    private async Task<bool> ResolveUnsavedChangesAsync(IndicatorDocumentTab document)
    {
        // A true result lets the caller continue, for example closing the tab.
        if (!document.IsDirty)
        {
            return true;
        }

        // Changes to a document that cannot be edited are dropped without asking the user.
        if (!CanEditDocument(document))
        {
            DiscardDocumentChanges(document);
            return true;
        }

        IndicatorModel? model = document.DraftModel ?? document.Model;
        // Only a model with IsCloudSync equal to 1 reaches the dialog. A null model or any other
        // flag value, such as 0, is saved directly, and the save result decides the return.
        if (model is null || model.IsCloudSync != 1)
        {
            return await SaveDocumentAsync(document);
        }

        IndicatorUnsavedChangesDecision? decision
            = await IndicatorUnsavedChangesDialog.ShowAsync(this, document.Title);
        switch (decision)
        {
            case IndicatorUnsavedChangesDecision.Discard:
                DiscardDocumentChanges(document);
                return true;
            case IndicatorUnsavedChangesDecision.Save:
                return await SaveDocumentAsync(document);
            // Any other decision, including a null result from the dialog, returns false so the
            // caller stops.
            default:
                return false;
        }
    }

    #endregion
}
