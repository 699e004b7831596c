/*
 * Selection rules for switching segments. A preferred key is kept only if the selected item came
 * from the target segment; otherwise the first item is used. A search result reuses an existing
 * item from the current list, then the cache, before creating a new one. The subscription target
 * list is the segment's items, deduplicated by key, plus the capsule item. Keys are compared
 * case-insensitively everywhere.
 */
using GalvaRia.Interface.Selection;
using GalvaRia.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 极简板块切换时的当前标的选择规则。
/// 同板块优先沿用当前标的；板块首次出现会话时直接使用该板块生成的第一个标的。
/// </summary>
public static class MiniAssistSelectionResolver
{
    public static bool ShouldPreserveCapsuleAcrossSegmentChange(
        MiniAssistQuoteItem? capsuleItem,
        MiniAssistSegment targetSegment)
    {
        // The capsule is kept only when it came from a segment other than the target.
        return capsuleItem is not null && capsuleItem.SourceSegment != targetSegment;
    }

    public static MiniAssistQuoteItem? Resolve(
        IReadOnlyList<MiniAssistQuoteItem> items,
        string? preferredSecurityKey)
    {
        // A blank key or no match falls back to the first item; an empty list gives null.
        if (!string.IsNullOrWhiteSpace(preferredSecurityKey))
        {
            var preferred = items.FirstOrDefault(item =>
                string.Equals(item.SecurityKey, preferredSecurityKey, StringComparison.OrdinalIgnoreCase));
            if (preferred is not null)
            {
                return preferred;
            }
        }

        return items.FirstOrDefault();
    }

    public static string? ResolvePreferredKey(MiniAssistQuoteItem? selectedItem, MiniAssistSegment segment)
    {
        // A selection from another segment yields no preference, so Resolve picks the target
        // segment's first item.
        return selectedItem?.SourceSegment == segment
            ? selectedItem.SecurityKey
            : null;
    }

    public static MiniAssistQuoteItem ResolveSearchCapsule(
        SecuritySearchSelection selection,
        IReadOnlyList<MiniAssistQuoteItem> currentItems,
        IReadOnlyList<MiniAssistQuoteItem> cachedItems)
    {
        ArgumentNullException.ThrowIfNull(selection);
        ArgumentNullException.ThrowIfNull(currentItems);
        ArgumentNullException.ThrowIfNull(cachedItems);

        // A null or bad security throws instead of producing a capsule.
        if (Security.IsNullOrBad(selection.Security))
        {
            throw new ArgumentException("搜索选中结果必须包含有效合约。", nameof(selection));
        }

        var securityKey = selection.Security.ToString();
        // Reusing an existing instance keeps its accumulated quote fields and flash baseline
        // instead of starting from placeholders.
        var existing = FindBySecurityKey(currentItems, securityKey)
            ?? FindBySecurityKey(cachedItems, securityKey);
        if (existing is not null)
        {
            return existing;
        }

        // A newly created item is always tagged FuturesWatchList, whatever the selected security's
        // market is.
        return new MiniAssistQuoteItem(
            selection.Security,
            selection.DisplayName,
            MiniAssistSegment.FuturesWatchList);
    }

    public static IReadOnlyList<MiniAssistQuoteItem> ResolveExpandedSubscriptionTargets(
        IReadOnlyList<MiniAssistQuoteItem> items,
        MiniAssistQuoteItem? capsuleItem)
    {
        ArgumentNullException.ThrowIfNull(items);

        var targets = new List<MiniAssistQuoteItem>();
        var securityKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            // The first item per key wins and list order is kept.
            if (securityKeys.Add(item.SecurityKey))
            {
                targets.Add(item);
            }
        }

        // The capsule is appended last, and only if its key is not already among the items.
        if (capsuleItem is not null && securityKeys.Add(capsuleItem.SecurityKey))
        {
            targets.Add(capsuleItem);
        }

        return targets;
    }

    private static MiniAssistQuoteItem? FindBySecurityKey(
        IEnumerable<MiniAssistQuoteItem> items,
        string securityKey)
    {
        return items.FirstOrDefault(item =>
            string.Equals(item.SecurityKey, securityKey, StringComparison.OrdinalIgnoreCase));
    }
}
