/*
 * A CommandBarButton bound to the shared navigation theme key, keeping stock CommandBarButton
 * styles.
 */
using Avalonia.Controls;
using System;

namespace GalvaRia.UI;

public class FxCommandBarButton : CommandBarButton
{
    public FxCommandBarButton()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.navigation");
    }

    protected override Type StyleKeyOverride => typeof(CommandBarButton);
}
