/*
 * An immutable pair of flags, compared by value like any record struct.
 */
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction
{
    internal readonly record struct ClearAllResult(
        bool HasDeletedItems,
        bool HasLockedItems);
}
