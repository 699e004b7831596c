/*
 * Interface for plot area geometry. Axis, tag, title and bottom sizes are settable, while the plot
 * area width and height are get-only.
 */
using Avalonia;

namespace GalvaRia.Interface.Chart;

public interface IPlotArea
{
    double LeftAxisWidth { get; set; }

    double RightAxisWidth { get; set; }

    double RightTagWidth { get; set; }

    double TitleBarHeight { get; set; }

    double BottomHeight { get; set; }

    double TopInterval { get; set; }

    double PlotAreaHeight { get; }

    double PlotAreaWidth { get; }

    bool IsValid();

    /// <summary>
    /// Accepts the parent size, from which the area rectangles below are computed.
    /// </summary>
    void SetParentSize(Size size);

    Rect GetTitleBarArea();

    Rect GetLeftYAxisArea();

    Rect GetRightYAxisArea();

    Rect GetXAxisArea();

    Rect GetPlotArea();

    Rect GetRightTagArea();

    Rect GetPlotAndRightTagArea();

}
