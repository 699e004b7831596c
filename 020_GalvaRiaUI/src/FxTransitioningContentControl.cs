/*
 * Themes a transitioning content control with the shared content-control component key, and
 * overrides the style key so the base TransitioningContentControl styles still apply.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

/// <summary>组件主题绑定的过渡内容控件</summary>
public class FxTransitioningContentControl : TransitioningContentControl
{
    public FxTransitioningContentControl()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.content.contentControl");
    }

    protected override System.Type StyleKeyOverride => typeof(TransitioningContentControl);
}
