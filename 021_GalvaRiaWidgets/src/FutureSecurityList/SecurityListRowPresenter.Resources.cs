/*
 * Rebinds a theme brush key on a row text block or on the selection overlay border only when the
 * key differs from the one already applied, so repeated updates skip redundant resource binds.
 */
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.FutureSecurityList;

internal sealed partial class SecurityListRowPresenter
{
    private static void BindForegroundIfChanged(Avalonia.Controls.TextBlock textBlock, string brushKey, ref string currentKey)
    {
        if (currentKey == brushKey)
        {
            return;
        }

        currentKey = brushKey;
        textBlock.SetForegroundKey(brushKey);
    }

    private void BindSelectionBorderIfChanged(string brushKey)
    {
        if (Equals(_selectionOverlay.BorderBrush, Themes.Brushes[brushKey]))
        {
            return;
        }

        _selectionOverlay.SetBorderBrushKey(brushKey);
    }
}
