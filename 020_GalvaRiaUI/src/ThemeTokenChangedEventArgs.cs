/*
 * Carries the resource keys touched by a theme token update, where a missing or empty set means a
 * full refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.UI
{
    /// <summary>主题令牌更新事件参数。</summary>
    public sealed class ThemeTokenChangedEventArgs : EventArgs
    {
        public ThemeTokenChangedEventArgs(IEnumerable<string>? resourceKeys)
        {
            // Blank keys are dropped and duplicates that differ only by case collapse to one, so
            // null stays null but an all-blank input becomes empty.
            ResourceKeys = resourceKeys?
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        public IReadOnlyCollection<string>? ResourceKeys { get; }

        public bool IsFullRefresh => ResourceKeys is null || ResourceKeys.Count == 0;

        public bool AffectsAny(IEnumerable<string>? resourceKeys)
        {
            var changed = ResourceKeys;
            // A full refresh or a null query counts as affecting everything. With changed
            // {"Accent"}, the query ["accent"] returns true.
            if (changed is null || changed.Count == 0 || resourceKeys is null)
                return true;
            foreach (var key in resourceKeys)
            {
                if (changed.Contains(key, StringComparer.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }
    }
}
