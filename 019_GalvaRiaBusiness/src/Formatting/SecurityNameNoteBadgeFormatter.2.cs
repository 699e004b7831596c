/*
 * Builds the short badge and the tooltip text for a security's note. A badge appears only when the
 * note is flagged IsSpareTitle and has non-blank content, showing the trimmed title cut to the
 * given length or a one-character fallback label. The tooltip shows the content alone when there
 * is no title, otherwise title and update time above the content. The fallback text is used when
 * the note is missing or blank.
 */
using System;
using GalvaRia.Model.Note;

namespace GalvaRia.Business.Formatting {
    /// <summary>
    /// 证券名称签标提示格式化器
    /// </summary>
    public static class SecurityNameNoteBadgeFormatter
    {
        public static string BuildBadgeText(NoteDataModel? note, int maxVisibleTitleLength)
        {
            if (note?.IsSpareTitle != true || string.IsNullOrWhiteSpace(note.Content))
            {
                return string.Empty;
            }

            string title = note.Title?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(title))
            {
                return title.Length > maxVisibleTitleLength
                    ? title[..maxVisibleTitleLength]
                    : title;
            }

            return "签";
        }

        public static string BuildToolTipContent(NoteDataModel? note, string fallbackText = "")
        {
            if (note is null || string.IsNullOrWhiteSpace(note.Content))
            {
                return fallbackText;
            }

            var title = note.Title?.Trim() ?? string.Empty;
            var content = note.Content?.Trim() ?? string.Empty;

            return string.IsNullOrEmpty(title)
                ? content
                : $"{title}    {note.UpdatedTime:yyyy年MM月dd日 tt h:mm:ss}{Environment.NewLine}{content}";
        }
    }
}
