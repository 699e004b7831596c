/*
 * Lists four result states of the continuous follow-price flow: submitted, filled, stopped and
 * failed.
 */
namespace GalvaRia.Trade.Widgets.OrderListWidget;

internal enum ContinuousFollowPriceOutcome
{
    Submitted,
    Filled,
    Stopped,
    Failed
}
