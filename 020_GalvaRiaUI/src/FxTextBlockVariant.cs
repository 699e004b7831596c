/*
 * Text block styles that run from display title down to description.
 */
namespace GalvaRia.UI;

public enum FxTextBlockVariant
{
    DisplayTitle,
    LargeTitle,
    Heading1,
    Heading2,
    Heading3,
    Body,
    Description,
}
