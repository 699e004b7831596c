using Avalonia.Controls;

namespace GalvaRia.Interface.Chart;

public interface IOverlayUIContainer
{
    /// <summary>
    /// Controls are placed by OverlayDock. GetCanvas gives direct canvas access.
    /// </summary>
    void AddControl(Avalonia.Controls.Control control, OverlayDock dock);
    void RemoveControl(Avalonia.Controls.Control control);
    Avalonia.Controls.Canvas GetCanvas(); // Helper to directly add to canvas if needed
    void UpdateLayout();
}
