/*
 * Text box styles: default, single line and search.
 */
namespace GalvaRia.UI;

public enum FxTextBoxVariant
{
    Default,
    SingleLine,
    Search,
}
