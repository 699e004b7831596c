/*
 * Day, month or year granularity for the date picker view.
 */
namespace GalvaRia.UI;

public enum FxDatePickerView
{
    Day,
    Month,
    Year,
}
