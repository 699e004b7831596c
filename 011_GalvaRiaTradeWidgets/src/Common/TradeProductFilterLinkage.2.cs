/*
 * Keeps a product filter in step with contract choices: it decides whether to switch the filter to
 * a picked contract's class, determines a code's product class from a contract list, and picks the
 * alphabetically first visible contract for a filter, all checking visibility per account.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;

namespace GalvaRia.Trade.Widgets.Common;

internal static class TradeProductFilterLinkage
{
    internal static ProductClass ResolveLinkedFilter(
        ProductClass currentFilter,
        ProductClass targetProductClass,
        BrokerAccount account)
    {
        // Switches only when a specific filter is active and the target class is specific and
        // visible for the account. E.g. current Futures with target Options gives Options; current
        // None stays None.
        return currentFilter != ProductClass.None
            && targetProductClass != ProductClass.None
            && TradeProductFeatures.IsVisible(targetProductClass, account)
                ? targetProductClass
                : currentFilter;
    }

    internal static ProductClass ResolveProductClass(
        Code_F code,
        IEnumerable<ContractInfo> contracts)
    {
        // A null or bad code yields None.
        if (code is null || code.IsBad)
            return ProductClass.None;

        ContractInfo firstSymbolMatch = null;
        if (contracts != null)
        {
            foreach (var contract in contracts)
            {
                if (contract is null)
                    continue;

                if (!string.Equals(contract.Symbol, code.InstrumentId, StringComparison.OrdinalIgnoreCase))
                    continue;

                // A case-insensitive symbol match on the same exchange wins at once; otherwise the
                // first symbol-only match is used, and without any match the code's own class.
                firstSymbolMatch ??= contract;
                if (contract.Exchange == code.Exchange)
                    return contract.ProductClass;
            }
        }

        return firstSymbolMatch?.ProductClass ?? code.ProductClass;
    }

    internal static Code_F ResolveFirstContract(
        ProductClass productFilter,
        IEnumerable<ContractInfo> contracts,
        BrokerAccount account)
    {
        // None admits every visible class; null entries and blank symbols are skipped, and
        // ordering is case-insensitive ordinal. Null input or no survivor yields null.
        var first = contracts?
            .Where(item =>
                item is not null &&
                (productFilter == ProductClass.None || item.ProductClass == productFilter) &&
                TradeProductFeatures.IsVisible(item.ProductClass, account) &&
                !string.IsNullOrWhiteSpace(item.Symbol))
            .OrderBy(item => item.Symbol, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

        return first != null
            ? new Code_F(first.Symbol, first.Exchange)
            : null;
    }
}
