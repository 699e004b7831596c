namespace GalvaRia.Interface.Chart;

/// <summary>
/// K线主视图右键菜单的 Z-order。
/// Overlay 容器按 z-order 稳定排序，浮动订阅框复用同一容器，避免绝对 ZIndex 漂移压到 Canvas。
/// </summary>
public static class ChartOverlayZOrder
{
    public const int Chrome = 1000;
    public const int ForegroundChrome = 1100;
    /// <summary>
    /// Crosshair sits just below Interaction and above both chrome levels.
    /// </summary>
    public const int Crosshair = 1900;
    public const int Interaction = 2000;
}
