namespace GalvaRia.FenvoTix.Desktop.AI.Dsh;

internal static class DshUiScrollPlan
{
    /// <summary>First visible row from a percent, clamped within the scrollable range.</summary>
    internal static int? FirstRow(string action, int percent, int maxFirstRow)
    {
        if (ResolvePercent(action, percent) is not { } ratio)
        {
            return null;
        }

        // A negative maxFirstRow counts as 0. Example: maxFirstRow 57 at 50% gives 28.5, which
        // rounds to 29.
        return (int)Math.Round(Math.Max(0, maxFirstRow) * ratio / 100.0, MidpointRounding.AwayFromZero);
    }

    // A ratio outside 0..100 has no defined meaning, not a clampable one.
    internal static int? ResolvePercent(string action, int percent) => action switch
    {
        UiActionCatalog.ScrollToTop => 0,
        UiActionCatalog.ScrollToBottom => 100,
        UiActionCatalog.ScrollToPercent when percent is >= 0 and <= 100 => percent,
        _ => null,
    };

    /// <summary>Largest area wins; ties to the lowest index. No positive area → null.</summary>
    internal static int? LargestIndex(IReadOnlyList<double> areas)
    {
        var best = -1;
        for (var i = 0; i < areas.Count; i++)
        {
            // Strict > keeps the earlier index on ties; NaN and non-positive areas never qualify.
            if (areas[i] > 0 && (best < 0 || areas[i] > areas[best]))
            {
                best = i;
            }
        }

        return best >= 0 ? best : null;
    }
}
