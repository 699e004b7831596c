/*
 * Label bound to the avalonia.text.label theme tokens, using the stock Label styles through
 * StyleKeyOverride.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxLabel : Label
{
    public FxLabel()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.text.label");
    }

    protected override Type StyleKeyOverride => typeof(Avalonia.Controls.Label);
}
