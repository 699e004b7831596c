/*
 * Decides how a product-class filter follows a selected contract, and which contract to pick for a
 * filter. It consults TradeProductFeatures so that a class hidden for the account is not switched
 * to or picked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Trade.Widgets.Common;

internal static class TradeProductFilterLinkage
{
    /// <summary>
    /// The filter moves to the target's class only when both the current filter and the target are
    /// specific classes and the target is visible for the account. "All" on either side, or a
    /// hidden target, keeps the current filter.
    /// </summary>
    internal static ProductClass ResolveLinkedFilter(
        ProductClass currentFilter,
        ProductClass targetProductClass,
        BrokerAccount? account)
    {
        if (currentFilter == ProductClass.All ||
            targetProductClass == ProductClass.All ||
            !TradeProductFeatures.IsVisible(targetProductClass, account!))
        {
            return currentFilter;
        }

        return targetProductClass;
    }

    /// <summary>
    /// An exact symbol-and-exchange match wins. Otherwise the first case-insensitive symbol match
    /// is used, and the code's own class is the last fallback. A missing or bad code gives All.
    /// </summary>
    internal static ProductClass ResolveProductClass(Code_F? code, IEnumerable<ContractInfo>? contracts)
    {
        if (code == null || code.IsBad)
            return ProductClass.All;

        ContractInfo? symbolMatch = null;
        if (contracts != null)
        {
            foreach (var item in contracts)
            {
                if (item == null || !string.Equals(item.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase))
                    continue;

                symbolMatch ??= item;
                if (item.Exchange == code.Exchange)
                    return item.ProductClass;
            }
        }

        return symbolMatch?.ProductClass ?? code.ProductClass;
    }

    /// <summary>
    /// Among visible contracts that match the filter and have a symbol, picks the first in
    /// case-insensitive symbol order; null when none qualify.
    /// </summary>
    internal static Code_F? ResolveFirstContract(
        ProductClass productFilter,
        IEnumerable<ContractInfo>? contracts,
        BrokerAccount? account)
    {
        var selected = contracts?
            .Where(item => item != null &&
                (productFilter == ProductClass.All || item.ProductClass == productFilter) &&
                TradeProductFeatures.IsVisible(item.ProductClass, account!) &&
                !string.IsNullOrWhiteSpace(item.Symbol))
            .OrderBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        return selected == null ? null : new Code_F(selected.Symbol, selected.Exchange);
    }
}
