/*
 * Canvas that takes its look from the shared layout theme entry.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 画布控件封装。
/// </summary>
public class FxCanvas : Canvas
{
    public FxCanvas()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
    }
}
