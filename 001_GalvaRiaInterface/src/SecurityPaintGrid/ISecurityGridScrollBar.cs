/*
 * Controls a grid's scrollbars: their visibility, the left-right hotkeys, range and position, with
 * a flag that picks the horizontal or vertical bar. It also sets the horizontal content offset.
 */
namespace GalvaRia.Interface.SecurityPaintGrid;

public interface ISecurityGridScrollBar
{
    public bool IsLeftRightHotKeyEnable { get; set; }
    bool VerticalScrollbarIsVisible { get; set; }
    bool HorizontalScrollbarIsVisible { get; set; }

    public void SetScrollbarMaxValue(int max, bool isHorizontalBar);
    public void SetScrollbarValue(int value, bool isHorizontalBar);

    public void SetHorizontalOffset(int value);
}
