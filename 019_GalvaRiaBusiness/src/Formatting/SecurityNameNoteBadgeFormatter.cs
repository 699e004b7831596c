/*
 * Builds the short badge text and the hover tooltip text for a security note; both methods return
 * early on a null note or blank content, then trim the title and fall back when it is empty.
 */
using GalvaRia.Model.Note;

namespace GalvaRia.Business.Formatting;

/// <summary>
/// 基本信息卡证券名称右侧笔记提示生成器。
/// </summary>
public static class SecurityNameNoteBadgeFormatter
{
    /// <summary>
    /// 生成角标文字。
    /// 投资备忘录优先使用非空标题首字，标题为空时回退为签。
    /// </summary>
    /// <param name="note">证券笔记。</param>
    /// <param name="maxVisibleTitleLength">备忘录标题可见首字数量。</param>
    /// <returns>角标显示文字。</returns>
    public static string BuildBadgeText(NoteDataModel? note, int maxVisibleTitleLength)
    {
        // A badge appears only when IsSpareTitle is exactly true and the content is non-blank; any
        // other case, including a null note, yields an empty string.
        if (note?.IsSpareTitle != true || string.IsNullOrWhiteSpace(note.Content))
            return string.Empty;

        string title = note.Title?.Trim() ?? string.Empty;
        // The title is truncated by length, so with maxVisibleTitleLength 2, "长期持有" becomes "长期".
        if (!string.IsNullOrEmpty(title))
            return title.Length > maxVisibleTitleLength ? title[..maxVisibleTitleLength] : title;

        return "签";
    }

    /// <summary>
    /// 生成悬停笔记项的可读气泡正文。
    /// 按“标题(四个半角空格)时间，下一行笔记正文”呈现；无标题时仅输出正文。
    /// </summary>
    /// <param name="note">证券笔记。</param>
    /// <param name="fallbackText">没有正文时使用的回退文字。</param>
    /// <returns>气泡正文。</returns>
    public static string BuildToolTipContent(NoteDataModel? note, string fallbackText = "")
    {
        if (note is null || string.IsNullOrWhiteSpace(note.Content))
            return fallbackText;

        string title = note.Title?.Trim() ?? string.Empty;
        string content = note.Content?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(title))
            return content;

        // The title and the update time are separated by four spaces; "tt" prints the current
        // culture's AM/PM designator.
        return $"{title}    {note.UpdatedTime:yyyy年MM月dd日 tt h:mm:ss}{Environment.NewLine}{content}";
    }
}
