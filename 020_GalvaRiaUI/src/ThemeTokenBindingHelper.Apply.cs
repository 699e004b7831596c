using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace GalvaRia.UI;

internal static partial class ThemeTokenBindingHelper
{
    /// <summary>
    /// Re-runs the apply actions of every tracked, attached element. With a change list, an action
    /// that named its resource keys runs only when one of them changed; actions without keys and a
    /// null change list (a full refresh) always run.
    /// </summary>
    private static void ApplyAllTracked(IReadOnlyCollection<string>? changedKeys)
    {
        List<Visual> alive;
        lock (TrackedLock)
        {
            alive = PruneStaleLocked(collectAlive: true)!;
        }

        foreach (var element in alive)
        {
            if (!States.TryGetValue(element, out var state))
            {
                continue;
            }

            // A copy, because an action may register further bindings on the same element.
            foreach (var binding in state.ApplyActions.ToArray())
            {
                if (changedKeys is not null
                    && binding.ResourceKeys is not null
                    && !binding.ResourceKeys.Any(changedKeys.Contains))
                {
                    continue;
                }

                binding.ApplyAction();
            }
        }
    }
}
