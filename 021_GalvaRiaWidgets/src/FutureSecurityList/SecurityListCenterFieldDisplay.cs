/*
 * Holds the per-field text shown in the center area of a security list row. It wraps the items in
 * an array-backed list with element-wise value equality, so two lists holding the same displays in
 * the same order compare and hash equal.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Widgets.FutureSecurityList;

internal readonly record struct SecurityListCenterFieldDisplay(
    string Key,
    string Text,
    string BrushKey,
    bool IsTrend = false);

internal readonly struct SecurityListCenterFieldDisplayList : System.IEquatable<SecurityListCenterFieldDisplayList>
{
    /// <summary>
    /// Null only in a default-constructed instance; Items falls back to an empty array, so a
    /// default value and Empty compare equal and hash alike.
    /// </summary>
    private readonly SecurityListCenterFieldDisplay[]? _items;

    public static SecurityListCenterFieldDisplayList Empty { get; } =
        new(System.Array.Empty<SecurityListCenterFieldDisplay>());

    public SecurityListCenterFieldDisplayList(
        IEnumerable<SecurityListCenterFieldDisplay>? items)
    {
        // ToArray takes a snapshot, so later changes to the source sequence do not reach this
        // list; a null sequence gives an empty list.
        _items = items?.ToArray() ?? System.Array.Empty<SecurityListCenterFieldDisplay>();
    }

    public IReadOnlyList<SecurityListCenterFieldDisplay> Items =>
        _items ?? System.Array.Empty<SecurityListCenterFieldDisplay>();

    /// <summary>
    /// Compares position by position using the record struct's value equality, so the same items in
    /// a different order count as unequal.
    /// </summary>
    public bool Equals(SecurityListCenterFieldDisplayList other)
    {
        var left = Items;
        var right = other.Items;
        if (left.Count != right.Count)
            return false;

        for (var index = 0; index < left.Count; index++)
        {
            if (!left[index].Equals(right[index]))
                return false;
        }

        return true;
    }

    public override bool Equals(object? obj) =>
        obj is SecurityListCenterFieldDisplayList other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new System.HashCode();
        foreach (var item in Items)
            hash.Add(item);
        return hash.ToHashCode();
    }

    public static bool operator ==(
        SecurityListCenterFieldDisplayList left,
        SecurityListCenterFieldDisplayList right) => left.Equals(right);

    public static bool operator !=(
        SecurityListCenterFieldDisplayList left,
        SecurityListCenterFieldDisplayList right) => !left.Equals(right);

    /// <summary>
    /// Builds one "--" entry per slot in the secondary text brush, keeping each slot's key and
    /// trend flag; for example, two slots give two "--" entries.
    /// </summary>
    public static SecurityListCenterFieldDisplayList Placeholder(
        IReadOnlyList<SecurityListFieldSlot> slots) =>
        new(slots.Select(slot => new SecurityListCenterFieldDisplay(
            slot.Key, "--", "Brush.TextSecondary", slot.IsTrend)));
}
