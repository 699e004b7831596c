/*
 * Splits a row's width into a name column, a price column and a middle area of field slots, then
 * fits the selected field definitions into that area from left to right. The constructor runs in a
 * fixed order: subtract the horizontal margin, size the two edge columns, then give what remains
 * to the slots. There are two notions of sameness: Equals checks total width and slot identity,
 * while HasSameColumnWidths checks the actual widths.
 */
using System;
using System.Collections.Generic;

namespace GalvaRia.Widgets.FutureSecurityList;

internal readonly struct SecurityListColumnLayout : IEquatable<SecurityListColumnLayout>
{
    /// <summary>
    /// Subtracted once from the total width, which covers both side margins together.
    /// </summary>
    private const double GridMarginH = 16;

    public readonly double TotalWidth;
    public readonly double NameColumnWidth;
    public readonly double FieldColumnWidth;
    public readonly double PriceColumnWidth;
    public readonly IReadOnlyList<SecurityListFieldSlot> FieldSlots;

    /// <summary>
    /// Default value with a null FieldSlots; SameSlots and HasSameColumnWidths treat null as an
    /// empty list.
    /// </summary>
    public static readonly SecurityListColumnLayout Empty;

    private const double MinNameColumnWidth = 80;
    private const double MaxNameColumnWidth = 112;
    private const double MinPriceColumnWidth = 48;
    private const double MaxPriceColumnWidth = 56;
    private const double TrendFieldMinWidth = 72;
    private const double NormalFieldMinWidth = 48;

    public SecurityListColumnLayout(
        double totalWidth,
        IReadOnlyList<SecurityListFieldDefinition>? selectedFields = null)
    {
        TotalWidth = Math.Max(0, totalWidth);

        var innerWidth = Math.Max(0, totalWidth - GridMarginH);
        ResolveEdgeColumnWidths(innerWidth, out var nameColumnWidth, out var priceColumnWidth);
        NameColumnWidth = nameColumnWidth;
        PriceColumnWidth = priceColumnWidth;

        // Example: a total of 400 gives inner 384, a name column of 112 and a price column of 56,
        // leaving 216 for fields.
        var fieldAreaWidth = Math.Max(0, innerWidth - NameColumnWidth - PriceColumnWidth);

        FieldSlots = BuildFieldSlots(selectedFields ?? System.Array.Empty<SecurityListFieldDefinition>(), fieldAreaWidth);
        // This is the whole middle area, not the width of one slot; each slot carries its own
        // width.
        FieldColumnWidth = fieldAreaWidth;
    }

    internal static void ResolveEdgeColumnWidths(
        double innerWidth,
        out double nameColumnWidth,
        out double priceColumnWidth)
    {
        // The name column fills up first, and the price column only gets width beyond 112. For
        // example, inner 84 gives name 84 and price 0, which leaves no field area.
        var available = Math.Max(0, innerWidth);
        if (available <= MaxNameColumnWidth)
        {
            nameColumnWidth = available;
            priceColumnWidth = 0;
            return;
        }

        nameColumnWidth = MaxNameColumnWidth;
        // With a minimum of 0, this is min(56, remaining); for example, inner 184 leaves 72, so
        // price becomes 56.
        priceColumnWidth = ClampColumnWidth(available - nameColumnWidth, 0, MaxPriceColumnWidth);
    }

    private static IReadOnlyList<SecurityListFieldSlot> BuildFieldSlots(
        IReadOnlyList<SecurityListFieldDefinition> fields,
        double availableWidth)
    {
        if (fields.Count == 0 || availableWidth <= 0)
            return System.Array.Empty<SecurityListFieldSlot>();

        var slots = new List<SecurityListFieldSlot>(fields.Count);
        var consumedWidth = 0d;

        foreach (var field in fields)
        {
            // Fields with a zero or negative SlotWidth are skipped rather than ending the loop.
            var desiredWidth = Math.Max(0, field.SlotWidth);
            if (desiredWidth <= 0)
                continue;

            var minimumWidth = Math.Min(desiredWidth, field.IsTrend ? TrendFieldMinWidth : NormalFieldMinWidth);
            // Stops at the first field whose minimum width does not fit, so later fields are
            // dropped even if they are narrower.
            if (consumedWidth + minimumWidth > availableWidth)
                break;

            var width = Math.Min(desiredWidth, availableWidth - consumedWidth);
            slots.Add(new SecurityListFieldSlot(field.Key, field.DisplayName, field.ResolveQuoteField(), width, field.IsTrend, field.DisplayFormat));
            // Adds the desired width, not the clipped one, so after a clipped slot the next field
            // cannot fit and the loop ends. Example in 216: trend 80, then 80, then a third field
            // clipped to 56.
            consumedWidth += desiredWidth;
        }

        return slots;
    }

    private static double ClampColumnWidth(double availableWidth, double minWidth, double maxWidth)
    {
        if (availableWidth <= 0)
            return 0;

        if (availableWidth <= minWidth)
            return availableWidth;

        return Math.Min(maxWidth, availableWidth);
    }

    /// <summary>
    /// The 0.5 tolerance ignores sub-pixel jitter. Slots are compared by identity only, so a width
    /// change inside that tolerance does not make two layouts unequal.
    /// </summary>
    public bool Equals(SecurityListColumnLayout other) =>
        Math.Abs(TotalWidth - other.TotalWidth) < 0.5 &&
        SameSlots(FieldSlots, other.FieldSlots);

    /// <summary>
    /// Uses a tighter 0.01 tolerance and compares the name, price and per-slot widths, which Equals
    /// does not check.
    /// </summary>
    internal bool HasSameColumnWidths(SecurityListColumnLayout other)
    {
        var left = FieldSlots ?? System.Array.Empty<SecurityListFieldSlot>();
        var right = other.FieldSlots ?? System.Array.Empty<SecurityListFieldSlot>();
        if (Math.Abs(NameColumnWidth - other.NameColumnWidth) >= 0.01 ||
            Math.Abs(PriceColumnWidth - other.PriceColumnWidth) >= 0.01 ||
            left.Count != right.Count)
        {
            return false;
        }

        for (var index = 0; index < left.Count; index++)
        {
            var first = left[index];
            var second = right[index];
            if (!first.SameIdentity(second) ||
                Math.Abs(first.Width - second.Width) >= 0.01)
            {
                return false;
            }
        }

        return true;
    }

    private static bool SameSlots(
        IReadOnlyList<SecurityListFieldSlot> left,
        IReadOnlyList<SecurityListFieldSlot> right)
    {
        left ??= System.Array.Empty<SecurityListFieldSlot>();
        right ??= System.Array.Empty<SecurityListFieldSlot>();
        if (left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            if (!left[index].SameIdentity(right[index]))
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj) => obj is SecurityListColumnLayout other && Equals(other);

    public override int GetHashCode() => TotalWidth.GetHashCode();

    public static bool operator ==(SecurityListColumnLayout a, SecurityListColumnLayout b) => a.Equals(b);

    public static bool operator !=(SecurityListColumnLayout a, SecurityListColumnLayout b) => !a.Equals(b);
}

internal sealed class SecurityListFieldDefinition
{
    /// <summary>
    /// Called on every ResolveQuoteField call rather than stored at construction, so
    /// BuildFieldSlots asks for the quote field once each time it builds a slot.
    /// </summary>
    private readonly Func<GalvaRia.Model.QuoteField> _quoteFieldResolver;

    public SecurityListFieldDefinition(
        string key,
        string displayName,
        double slotWidth,
        bool isTrend,
        GalvaRia.Business.Formatting.FieldValueFormat displayFormat,
        Func<GalvaRia.Model.QuoteField> quoteFieldResolver)
    {
        Key = key;
        DisplayName = displayName;
        SlotWidth = slotWidth;
        IsTrend = isTrend;
        DisplayFormat = displayFormat;
        _quoteFieldResolver = quoteFieldResolver;
    }

    public string Key { get; }
    public string DisplayName { get; }
    public double SlotWidth { get; }
    public bool IsTrend { get; }
    public GalvaRia.Business.Formatting.FieldValueFormat DisplayFormat { get; }

    public GalvaRia.Model.QuoteField ResolveQuoteField() => _quoteFieldResolver();
}
