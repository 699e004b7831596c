using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

/// <summary>
/// The signed-in user's quote-header field preferences: they attach to header controls and offer
/// the menu item that edits them.
/// </summary>
public interface IQuoteHeaderPreferences
{
    /// <summary>Lets a quote-header control take its fields from these preferences.</summary>
    void Attach(Control control);

    /// <summary>The "set header fields" menu item for the control, or null when it has no header fields.</summary>
    FxMenuItem? CreateMenuItem(Control target);
}
