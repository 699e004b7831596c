/*
 * Reorders a control list in place to match a desired list by reference. It removes only items
 * that are gone and moves or inserts the rest, so views already present are never detached by a
 * Clear.
 */
using System.Collections.Generic;

namespace GalvaRia.Product.Shell.Navigation;

// 增量同步控件集合：只用 RemoveAt / Insert，不调用 Clear()，以保留已挂载的视图。
public static class AiRailItemSync
{
    public static void Sync<T>(IList<T> current, IReadOnlyList<T> desired) where T : class
    {
        var keep = new HashSet<T>(desired, ReferenceEqualityComparer.Instance);
        // Runs backwards so that each RemoveAt leaves the lower, unvisited indexes unchanged.
        for (int i = current.Count - 1; i >= 0; i--)
            if (!keep.Contains(current[i])) current.RemoveAt(i);

        for (int target = 0; target < desired.Count; target++)
        {
            if (target < current.Count && ReferenceEquals(current[target], desired[target])) continue;

            // The search starts after target because earlier slots already match. Example: [A, B,
            // C] to [C, A] removes B, then moves C to index 0, giving [C, A].
            int source = IndexOf(current, desired[target], target + 1);
            if (source >= 0) current.RemoveAt(source);
            current.Insert(target, desired[target]);
        }
    }

    private static int IndexOf<T>(IList<T> list, T item, int start) where T : class
    {
        for (int i = start; i < list.Count; i++)
            if (ReferenceEquals(list[i], item)) return i;
        return -1;
    }
}
