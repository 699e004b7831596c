using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器公式预解析结果
/// </summary>
/// <param name="Succeeded">预解析是否成功</param>
/// <param name="Message">结果摘要</param>
/// <param name="Detail">补充说明</param>
/// <param name="HasTradeFunction">是否声明交易信号函数</param>
/// <param name="NoticeFunctions">通知函数条件信息</param>
internal sealed record IndicatorEditorValidationResult(
    bool Succeeded,
    string Message,
    string Detail,
    bool HasTradeFunction = false,
    IReadOnlyList<IndicatorNoticeModel>? NoticeFunctions = null,
    int ErrorLine = 0,
    int ErrorColumn = 0);

/// <summary>
/// 指标编辑器试运行结果
/// </summary>
/// <param name="Succeeded">试运行是否成功</param>
/// <param name="Canceled">是否由用户取消</param>
/// <param name="ErrorMessage">错误信息</param>
/// <param name="LineStyles">样式字符串</param>
internal readonly record struct IndicatorEditorPreviewRunResult(
    bool Succeeded,
    bool Canceled,
    string? ErrorMessage,
    string? LineStyles = null);

/// <summary>
/// 指标编辑器保存前的试算执行计划
/// </summary>
/// <param name="SaveBeforePreview">保存前是否需要先落一份当前工作内容</param>
/// <param name="SaveAfterPreview">试算成功后是否需要再次保存</param>
internal readonly record struct IndicatorEditorSaveExecutionPlan(
    bool SaveBeforePreview,
    bool SaveAfterPreview);
