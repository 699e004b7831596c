/*
 * A CommandBarSeparator bound to the shared navigation theme key, keeping the stock separator
 * styles.
 */
using Avalonia.Controls;
using System;

namespace GalvaRia.UI;

public class FxCommandBarSeparator : CommandBarSeparator
{
    public FxCommandBarSeparator()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.navigation");
    }

    protected override Type StyleKeyOverride => typeof(CommandBarSeparator);
}
