/*
 * Combo box styles, combining emphasis, size and optional check marks.
 */
namespace GalvaRia.UI;

public enum FxComboBoxVariant
{
    PrimaryMedium,
    PrimaryLarge,
    SecondaryMedium,
    SecondaryLarge,
    TextMedium,
    TextLarge,
    PrimaryMediumWithCheck,
    SecondaryLargeWithCheck,
    TextLargeWithCheck,
    FilledMedium,
}
