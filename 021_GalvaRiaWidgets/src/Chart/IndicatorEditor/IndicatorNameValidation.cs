/*
 * Checks an indicator name typed in the editor. The input is trimmed first. It is then rejected if
 * it is empty, longer than MaxLength characters, or contains anything other than CJK ideographs in
 * U+4E00–U+9FA5, ASCII letters and digits. On success the trimmed text is returned as the
 * normalized value.
 */
using System.Text.RegularExpressions;

namespace GalvaRia.Widgets.Chart.IndicatorEditor
{
    internal static partial class IndicatorNameValidation
    {
        internal const int MaxLength = 10;

        internal static bool TryValidate(string value, out string normalizedValue, out string errorMessage)
        {
            // A null value normalizes to empty and so fails the empty check instead of throwing.
            // Because trimming comes first, " ab " is measured as 2 characters.
            normalizedValue = value?.Trim() ?? string.Empty;

            if (normalizedValue.Length == 0)
            {
                errorMessage = "指标名称不能为空。";
                return false;
            }

            if (normalizedValue.Length > MaxLength)
            {
                errorMessage = $"指标名称最多输入{MaxLength}个字。";
                return false;
            }

            if (!AllowedCharactersRegex().IsMatch(normalizedValue))
            {
                errorMessage = "指标名称不可以包含特殊字符。";
                return false;
            }

            errorMessage = string.Empty;
            return true;
        }

        [GeneratedRegex(@"^[\u4e00-\u9fa5a-zA-Z0-9]+$", RegexOptions.CultureInvariant)]
        private static partial Regex AllowedCharactersRegex();
    }
}
