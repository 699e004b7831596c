/*
 * Date picker styles, with Default as the only member.
 */
namespace GalvaRia.UI;

public enum FxCalendarDatePickerVariant
{
    Default,
}
