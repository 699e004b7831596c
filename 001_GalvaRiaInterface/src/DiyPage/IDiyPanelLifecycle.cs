/*
 * Lets a page host and its panels negotiate height. A panel raises expand, restore or adjustment
 * requests, and the host answers through the matching Apply method with a result enum. Other
 * members report interactive resize start and end, and a minimum content height.
 */
using Avalonia;
using GalvaRia.Model.CloudWarn;
using GalvaRia.Model;
using GalvaRia.Model.Source;
using System;

namespace GalvaRia.Interface.DiyPage;

public static class DiyPanelLayoutMetrics
{
    /// <summary>
    /// As a const, the value 32 is copied into every assembly that uses it, so changing it means
    /// rebuilding those assemblies.
    /// </summary>
    public const double PanelHeaderHeight = 32;
}

public interface IDiyPanelHeightRequestProvider
{
    event EventHandler<DiyPanelHeightRequestEventArgs>? ExpandHeightRequested;

    event EventHandler? RestoreHeightRequested;

    void ApplyHeightRequestResult(DiyPanelHeightRequestResult result);
}

public enum DiyPanelHeightRequestResult
{
    Expanded,
    Constrained,
    Unsupported,
}

public interface IDiyPanelHeightAdjustmentProvider
{
    event EventHandler<DiyPanelHeightAdjustmentEventArgs>? HeightAdjustmentRequested;

    void ApplyHeightAdjustmentResult(DiyPanelHeightAdjustmentResult result);
}

public enum DiyPanelHeightAdjustmentResult
{
    Applied,
    Constrained,
    Unsupported,
}

public interface IInteractiveResizeAware
{
    void BeginInteractiveResize();

    void EndInteractiveResize();
}

public interface IDiyPanelMinimumSizeProvider
{
    double MinPanelContentHeight { get; }
}
