/*
 * A CommandBar bound to a navigation theme key, styled with stock CommandBar templates.
 */
using Avalonia.Controls;
using System;

namespace GalvaRia.UI;

public class FxCommandBar : CommandBar
{
    public FxCommandBar()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.navigation.commandBar");
    }

    protected override Type StyleKeyOverride => typeof(CommandBar);
}
