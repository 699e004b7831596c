/*
 * Direction of a big order: unknown, buy or sell.
 */
namespace GalvaRia.Widgets;

internal enum BigOrderDirection
{
    Unknown = 0,
    Buy = 1,
    Sell = 2,
}
