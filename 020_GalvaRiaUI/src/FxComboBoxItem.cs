/*
 * A ComboBoxItem bound to a theme component key that still uses stock ComboBoxItem styles.
 */
using Avalonia.Controls;
using System;

namespace GalvaRia.UI;

public class FxComboBoxItem : ComboBoxItem
{
    public FxComboBoxItem()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.datetime.comboBox.item");
    }

    protected override Type StyleKeyOverride => typeof(ComboBoxItem);
}
