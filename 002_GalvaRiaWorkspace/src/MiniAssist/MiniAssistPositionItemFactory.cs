/*
 * Turns trading positions into Positions-segment quote items. It keeps only positive quantities,
 * one item per distinct security string (compared case-insensitively), and input order. A security
 * comes first from QuerySupport's symbol-and-exchange conversion. If that gives nothing usable, it
 * is built from the position's symbol and a market string found by exchange. The option market map
 * is tried for option product classes, then the futures map. Positions whose security cannot be
 * resolved are dropped silently.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.SecurityData;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Workspace.MiniAssist;

/// <summary>
/// 将当前交易账户持仓转换为与主缓存完全解耦的悬浮条合约项。
/// 持仓符号可能是看涨期权方向标记 "C"，必须复用 SecurityData 的持仓标的识别。
/// </summary>
public static class MiniAssistPositionItemFactory
{
    public static IReadOnlyList<MiniAssistQuoteItem> Create(IEnumerable<PositionInfo> positions)
    {
        if (positions is null)
        {
            // A null sequence gives an empty list, not an exception.
            return [];
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<MiniAssistQuoteItem>();
        foreach (var position in positions)
        {
            // Zero and negative quantities are both skipped.
            if (position.Position <= 0)
            {
                continue;
            }

            var security = ResolveSecurity(position);
            // The first position for a security wins; later ones with the same security string are
            // ignored.
            if (security is null || Security.IsNullOrBad(security) || !seen.Add(security.ToString()))
            {
                continue;
            }

            // The raw symbol becomes the display name; the item's constructor falls back to the
            // contract code when it is blank.
            items.Add(new MiniAssistQuoteItem(security, position.Symbol, MiniAssistSegment.Positions));
        }

        return items;
    }

    private static Security? ResolveSecurity(PositionInfo position)
    {
        var security = QuerySupport.ConvertSymbolToSecurity(position.Symbol, position.Exchange);
        if (security is not null && Security.IsGood(security))
        {
            return security;
        }

        var fallbackMarket = ResolveFallbackMarketString(position);
        // The fallback needs both a market string and a symbol; otherwise no item is produced.
        if (string.IsNullOrWhiteSpace(fallbackMarket) || string.IsNullOrWhiteSpace(position.Symbol))
        {
            return null;
        }

        security = new Security(fallbackMarket, position.Symbol);
        return Security.IsNullOrBad(security) ? null : security;
    }

    private static string? ResolveFallbackMarketString(PositionInfo position)
    {
        // Uses the first non-blank option market for the exchange. If there is none, even an
        // option position falls through to the futures map.
        if ((position.ProductClass is ProductClass.Option or ProductClass.StockOption)
            && QuerySupport.MarketOptionDic.TryGetValue(position.Exchange, out var optionMarkets)
            && optionMarkets.FirstOrDefault(market => !string.IsNullOrWhiteSpace(market)) is { Length: > 0 } optionMarket)
        {
            return optionMarket;
        }

        return QuerySupport.MarketFutDic.TryGetValue(position.Exchange, out var futureMarket)
            ? futureMarket
            : null;
    }
}
