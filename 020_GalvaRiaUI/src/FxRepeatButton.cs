/*
 * Repeat button bound through FxComponentThemeBinder with the "button.secondary" key, and styled
 * under RepeatButton's own style key.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia.UI 重复触发按钮。
/// </summary>
public class FxRepeatButton : RepeatButton
{
    public FxRepeatButton()
    {
        FxComponentThemeBinder.Bind(this, "button.secondary");
    }

    protected override Type StyleKeyOverride => typeof(RepeatButton);
}
