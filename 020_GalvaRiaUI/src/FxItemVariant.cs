/*
 * Item styles for leading icon, check position or destructive emphasis.
 */
namespace GalvaRia.UI;

public enum FxItemVariant
{
    Default,
    WithLeadingIcon,
    TrailingCheck,
    LeadingCheck,
    Destructive,
}
