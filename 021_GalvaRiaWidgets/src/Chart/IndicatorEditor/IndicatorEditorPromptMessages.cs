/*
 * Holds the user-facing prompt texts for the indicator editor and maps save outcomes and status
 * codes onto them. A general save result is resolved by its success flag first and then by its
 * status code, while cloud save failures use a separate, smaller mapping. The same OVER_LIMIT code
 * yields the limit notice in both paths.
 */
using GalvaRia.Model.Indicator;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

/// <summary>
/// 指标编辑器提示文案资源
/// </summary>
/// <remarks>
/// 用法：集中维护编辑器用户可见提示文案，避免错误码处理与弹窗文本分散在多处。
/// 逻辑：保存成功、本地保存失败、云端保存失败分别使用独立文案；保存成功优先提示成功。
/// 优化：新增用途相关文案时同步保留本类中文注释，避免后续改动时遗漏提示依据。
/// 影响区间：Widgets.Chart.IndicatorEditor 指标编辑器保存提示。
/// </remarks>
internal static class IndicatorEditorPromptMessages
{
    #region 文案
    internal const string ApplySucceeded = "应用成功";
    internal const string SaveFailed = "保存失败";
    internal const string CloudParameterResetFailed = "旧周期参数清理失败，请重试保存。";
    internal const string SaveNotSubmitted = "保存失败，当前编辑内容尚未提交。";
    internal const string CloudVersionConflict = "云指标保存失败，本地版本落后云端版本，是否强制重新上传？";
    internal const string CloudNameDuplicate = "云指标名称重复，请修改后再次应用。";
    internal const string CloudLimit = "云指标增加数量超过限制，已自动将当前指标转为本地指标。";
    internal const string LocalPublishPrompt = "本地指标无法发布至广场，是否将指标先同步到云端，再发布至广场？";
    internal const string CloudToLocalPromptTitle = "改为本地保存";
    internal const string CloudToLocalPrompt = "改为本地保存后，指标将在云端删除，相关预警也将同步删除。确定切换为本地保存？";
    internal const string CloudToLocalDeleteFailed = "云端指标删除失败，未切换为本地。";
    internal const string CloudToLocalModelUnavailable = "云端指标详情尚未加载完成，暂时无法切换为本地。";
    internal const string CloudSourceLoadFailed = "云端指标源码加载失败，请稍后重试。";

    /// <summary>
    /// 解析保存完成后的用户提示
    /// </summary>
    /// <param name="result">保存结果</param>
    /// <returns>用户提示文案</returns>
    internal static string ResolveSaveResultMessage(IndicatorEditorSaveResult result)
    {
        // A successful save whose status is OVER_LIMIT still shows the limit notice, which tells
        // the user that the indicator was turned into a local one, instead of the plain success
        // text.
        if (result.Succeeded)
            return result.StatusCode == (int)IndicatorResultEnum.OVER_LIMIT
                ? CloudLimit
                : ApplySucceeded;

        // Failures map INDICATOR_NOT_MODIFIED and NAME_EXIST to fixed texts; an UNKNOWN code shows
        // the result's own message if it has non-blank text, and any other code, or UNKNOWN with a
        // blank message, falls back to the generic save failure.
        return result.StatusCode switch
        {
            (int)IndicatorResultEnum.INDICATOR_NOT_MODIFIED => SaveNotSubmitted,
            (int)IndicatorResultEnum.NAME_EXIST => CloudNameDuplicate,
            _ => result.StatusCode == (int)IndicatorResultEnum.UNKNOWN &&
                 !string.IsNullOrWhiteSpace(result.Message)
                    ? result.Message!
                    : SaveFailed,
        };
    }


    /// <summary>
    /// 解析云端保存失败提示
    /// </summary>
    /// <param name="statusCode">保存状态码</param>
    /// <returns>云端保存失败提示</returns>
    internal static string ResolveCloudSaveFailureMessage(int statusCode)
    {
        // Only NAME_EXIST and OVER_LIMIT get specific texts here; every other cloud status code
        // falls back to the generic save failure text.
        return statusCode switch
        {
            (int)IndicatorResultEnum.NAME_EXIST => CloudNameDuplicate,
            (int)IndicatorResultEnum.OVER_LIMIT => CloudLimit,
            _ => SaveFailed,
        };
    }
    #endregion
}
