/*
 * Enums for the dragged payload kind and drag ghost validity.
 */
using Avalonia.Input;

namespace GalvaRia.Product.DiyPage
{
    internal enum DiyDockDragPayloadKind
    {
        Panel,
        Tab
    }

    internal enum DiyDragGhostState
    {
        Available,
        Invalid
    }
}
