/*
 * A CommandBarToggleButton bound to the shared navigation theme key, keeping the stock
 * toggle-button styles and template.
 */
using Avalonia.Controls;
using System;

namespace GalvaRia.UI;

public class FxCommandBarToggleButton : CommandBarToggleButton
{
    public FxCommandBarToggleButton()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.navigation");
    }

    protected override Type StyleKeyOverride => typeof(CommandBarToggleButton);
}
