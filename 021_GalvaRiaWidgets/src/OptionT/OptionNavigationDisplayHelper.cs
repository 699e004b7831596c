/*
 * Turns option kinds and chains into navigation labels and lookup keys. A kind's label is its
 * market name followed by its display name. The market name falls back to the raw market code, and
 * month text gets a suffix for serial and main contracts.
 */
using GalvaRia.Business.Options;
using GalvaRia.CompositeControl.Option;
using GalvaRia.Model;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Widgets.OptionT;

internal static class OptionNavigationDisplayHelper
{
    internal static OptionNavigationKindItem ToNavigationKindItem(OptionKind kind)
    {
        string marketName = GetMarketName(kind);
        string displayName = kind.display_name ?? string.Empty;
        return new OptionNavigationKindItem(
            BuildKindKey(kind),
            $"{marketName} {displayName}".Trim(),
            marketName,
            displayName);
    }

    internal static string GetMarketName(OptionKind kind)
    {
        // Kinds that never went through a catalog that sets MarketName show their market_code
        // instead, or an empty string if that is null too.
        return string.IsNullOrWhiteSpace(kind.MarketName)
            ? kind.market_code ?? string.Empty
            : kind.MarketName;
    }

    internal static string BuildKindKey(OptionKind? kind)
    {
        // The key joins four fields with '|', and null fields become empty. Two kinds that agree
        // on all four fields therefore share a key.
        return kind is null
            ? string.Empty
            : $"{kind.market_code}|{kind.futures_code}|{kind.link_code}|{kind.display_name}";
    }

    internal static string BuildMonthDisplayText(OptionChainContext chain, Security? mainSecurity)
    {
        // A serial chain whose target is also the main security shows MonthKey followed by 系 then
        // 主; with neither flag, MonthKey is returned unchanged.
        string suffix = chain.IsSerialOption ? "系" : string.Empty;
        // Equals is called on the chain's target, so a null mainSecurity simply gives no 主 suffix.
        if (chain.TargetSecurity.Equals(mainSecurity))
        {
            suffix += "主";
        }

        return string.IsNullOrEmpty(suffix) ? chain.MonthKey : $"{chain.MonthKey}{suffix}";
    }
}
