/*
 * PipsPager bound to the range theme, still styled as a PipsPager.
 */
using Avalonia.Controls;

namespace GalvaRia.UI;

public class FxPipsPager : PipsPager
{
    public FxPipsPager()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.range");
    }

    protected override Type StyleKeyOverride => typeof(PipsPager);
}
