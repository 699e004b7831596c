/*
 * Overflow button content: text with an icon, or text only.
 */
namespace GalvaRia.UI;

public enum FxOverflowTabBarOverflowButtonVariant
{
    TextWithIcon,
    TextOnly,
}
