/*
 * Pairs a mutation kind with the drawing item it applies to, as one immutable value compared field
 * by field.
 */
using GalvaRia.Widgets.Component.Chart.Drawing.Runtime;
using GalvaRia.Interface.Chart;

namespace GalvaRia.Widgets.Component.Chart.Drawing.Interaction
{
    internal readonly record struct DrawingLocalMutationCommit(
        DrawLineCloudMutationKind Kind,
        DrawingItem Item);
}
