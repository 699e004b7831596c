namespace GalvaRia.Interface.DiyPage;

/// <summary>
/// Marker for DIY panel widgets that measure their content live while the panel is being
/// resized, so the page asks them for their size instead of keeping the cached one.
/// </summary>
public interface IDiyPanelLiveResizeMeasureProvider
{
}
