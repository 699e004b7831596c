/*
 * Holds the shared sentinel value -1 for a missing item.
 */
namespace TradeAdapters;

internal static class CommonConstants
{
    public const int NotFound = -1;
}
