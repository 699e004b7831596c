/*
 * Two display modes; DefaultType is zero and so the default value.
 */
namespace GalvaRia.Widgets.TradeHistory;

public enum WidgetMode
{
    DefaultType,
    Brief
}
