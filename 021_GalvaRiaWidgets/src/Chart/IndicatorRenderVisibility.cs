/*
 * Decides whether each indicator series and drawing object is drawn, using per-field draw types
 * and per-field visibility flags. A series carries its field index, and a drawing's index is
 * parsed from its id text. An index missing from the flags list counts as selected, and drawings
 * with no usable index stay visible.
 */
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 指标绘制可见性策略：按字段索引筛选 IR 序列与绘图数据。
/// </summary>
internal static class IndicatorRenderVisibility
{
    internal static bool IsLineVisible(IndicatorDrawType drawType)
        => drawType != IndicatorDrawType.NotDraw;

    internal static bool TryGetSeriesDrawType(
        RenderIrSeriesState series,
        IReadOnlyList<IndicatorDrawType> drawTypes,
        IReadOnlyList<bool> visibleFlags,
        out IndicatorDrawType drawType)
    {
        // The default type comes from the series kind: "plotbar" means Column, anything else
        // Curve. It is used when drawTypes is empty or the series is an action expression.
        drawType = string.Equals(series.Kind, "plotbar", StringComparison.OrdinalIgnoreCase)
            ? IndicatorDrawType.Column
            : IndicatorDrawType.Curve;
        // Series titled with the "__action_expr_" prefix are always drawn, whatever their field
        // index or flags.
        if (series.Title.StartsWith("__action_expr_", StringComparison.Ordinal))
        {
            return true;
        }

        var fieldIndex = series.FieldIndex;
        if (drawTypes.Count > 0)
        {
            // Once draw types are known, a series whose field index falls outside them is hidden.
            if (fieldIndex < 0 || fieldIndex >= drawTypes.Count)
            {
                return false;
            }

            drawType = drawTypes[fieldIndex];
        }

        return drawType != IndicatorDrawType.NotDraw
               && IsLineVisible(drawType)
               && IsFieldSelected(fieldIndex, visibleFlags);
    }

    internal static bool IsDrawingVisible(
        System.Text.Json.JsonElement drawing,
        IReadOnlyList<IndicatorDrawType> drawTypes,
        IReadOnlyList<bool> visibleFlags)
    {
        var fieldIndex = GetDrawingFieldIndex(drawing);
        // A drawing whose index is -1 or beyond drawTypes skips the draw-type check. In-range
        // indexes must have a type other than NotDraw, and the field must be selected.
        return (fieldIndex < 0
                || fieldIndex >= drawTypes.Count
                || (IsLineVisible(drawTypes[fieldIndex]) && drawTypes[fieldIndex] != IndicatorDrawType.NotDraw))
               && IsFieldSelected(fieldIndex, visibleFlags);
    }

    /// <summary>
    /// 从 drawing 的 id（缺失时取 objectId）中读取字段索引：
    /// 取第一个冒号之后、第二个冒号之前的数字，无法解析时返回 -1。
    /// </summary>
    internal static int GetDrawingFieldIndex(System.Text.Json.JsonElement drawing)
    {
        var id = ReadId(drawing, "id");
        if (string.IsNullOrWhiteSpace(id))
        {
            id = ReadId(drawing, "objectId");
        }
        var firstSeparator = id.IndexOf(':');
        if (firstSeparator < 0)
        {
            return -1;
        }

        var secondSeparator = id.IndexOf(':', firstSeparator + 1);
        // Examples: "x:3:y" and "x:3" give 3, while "x" and "x:abc:y" give -1.
        return int.TryParse(
            secondSeparator >= 0
                ? id.AsSpan(firstSeparator + 1, secondSeparator - firstSeparator - 1)
                : id.AsSpan(firstSeparator + 1),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var fieldIndex)
            ? fieldIndex
            : -1;
    }

    /// <summary>
    /// A negative index, or one beyond the flags list, counts as selected.
    /// </summary>
    private static bool IsFieldSelected(int fieldIndex, IReadOnlyList<bool> visibleFlags)
        => fieldIndex < 0 || fieldIndex >= visibleFlags.Count || visibleFlags[fieldIndex];

    private static string ReadId(System.Text.Json.JsonElement drawing, string name)
        => drawing.ValueKind == System.Text.Json.JsonValueKind.Object
           && drawing.TryGetProperty(name, out var value)
           && value.ValueKind == System.Text.Json.JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : string.Empty;
}
