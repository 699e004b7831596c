/*
 * A host that draws its interaction layer into a drawing context and signals changes.
 */
using System;
using Avalonia;
using Avalonia.Input;
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart;

public interface IInteractionOverLayerHost
{
    event EventHandler InteractionLayerChanged;
    void RenderInteractionLayer(DrawingContext dc);
}
