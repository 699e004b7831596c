/*
 * Positions label drawings at a fractional bar offset from their anchor bar. ReadOffset supplies
 * the offset, TryGetBucket turns anchor plus offset into a whole bar index, and ResolveMappedX
 * turns it into a screen x.
 */
using System.Text.Json;

namespace GalvaRia.Widgets.Chart;

internal static class RenderIrLabelPosition
{
    internal static double ReadOffset(JsonElement drawing)
    {
        if (!drawing.TryGetProperty("type", out JsonElement type) ||
            type.ValueKind != JsonValueKind.String ||
            !string.Equals(type.GetString(), "label", StringComparison.OrdinalIgnoreCase) ||
            !drawing.TryGetProperty("offsetBars", out JsonElement offset))
        {
            return 0.0;
        }

        // An absent offset or a non-label drawing gives 0.0. An offset that is present but not a
        // finite number gives NaN, so callers can tell the two apart.
        return offset.ValueKind == JsonValueKind.Number && offset.TryGetDouble(out double value) && double.IsFinite(value)
            ? value
            : double.NaN;
    }

    internal static bool TryGetBucket(int anchorIndex, double offset, out int bucket)
    {
        // For anchor 10 and offset -0.5, floor(9.5) gives bucket 9. A NaN offset or one that
        // leaves the int range returns false.
        double floor = Math.Floor(anchorIndex + offset);
        bucket = 0;
        if (!double.IsFinite(floor) || floor < int.MinValue || floor > int.MaxValue) return false;
        bucket = (int)floor;
        return true;
    }

    internal static double ResolveMappedX(int anchorIndex, double offset, Func<int, double> map, int count, double singleBarWidth)
    {
        double cx = map(anchorIndex);
        if (offset == 0) return cx;
        // Bar width is taken from the next bar's x, or else the previous bar's, or else
        // singleBarWidth. If map gives 100 at bar 5 and 108 at bar 6, then offset 0.5 yields 104.
        double bw = anchorIndex + 1 < count
            ? map(anchorIndex + 1) - cx
            : anchorIndex > 0 ? cx - map(anchorIndex - 1) : singleBarWidth;
        return cx + offset * bw;
    }
}
