/*
 * Interaction layer drawing with a change event.
 */
using Avalonia.Media;

namespace GalvaRia.Widgets.Chart;

public interface IInteractionOverLayerHost
{
    event EventHandler InteractionLayerChanged;
    void RenderInteractionLayer(DrawingContext dc);
}
