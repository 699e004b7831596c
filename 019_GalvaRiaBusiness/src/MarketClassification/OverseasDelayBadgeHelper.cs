/*
 * Decides whether a delay badge is shown for overseas quotes, either for a market tab or for a
 * single security. The tab path needs the primary key to be exactly the overseas label and then
 * maps the secondary key to a category through a fixed table. The security path sends equity
 * markets to the equity delay rule and maps other markets to a category. Both paths end in one
 * rule: the category must be switched on in the operation config, and the current user must lack
 * realtime access for it.
 */
using System.Collections.Frozen;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.FeatureSwitches;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Business.MarketClassification;

/// <summary>
/// 境外行情延时标识的统一规则。
/// </summary>
public static class OverseasDelayBadgeHelper
{
    private const string PrimaryOverseas = "外盘";

    private const string SecondaryOverseasContinuous = "外盘期货连续";
    private const string SecondaryOverseasCme = "芝加哥CME";
    private const string SecondaryOverseasNymex = "纽约NYMEX";
    private const string SecondaryOverseasComex = "纽约COMEX";
    private const string SecondaryOverseasCbot = "芝加哥CBOT";
    private const string SecondaryOverseasNyIce = "纽约ICE";
    private const string SecondaryOverseasLondonIce = "伦敦ICE";
    private const string SecondaryOverseasLme = "伦敦有色";
    private const string SecondaryOverseasHkex = "香港HKEX";
    private const string SecondaryOverseasSgx = "新加坡SGX";
    private const string SecondaryOverseasBmd = "马来西亚BMD";

    /// <summary>
    /// Keys are compared ordinally, so the secondary tab text must match exactly, including case
    /// and full-width characters.
    /// </summary>
    private static readonly FrozenDictionary<string, DelayBadgeCategory> SecondaryDelayCategories =
        new Dictionary<string, DelayBadgeCategory>(StringComparer.Ordinal)
        {
            [SecondaryOverseasContinuous] = DelayBadgeCategory.OuterContinuous,
            [SecondaryOverseasCme] = DelayBadgeCategory.CME,
            [SecondaryOverseasNymex] = DelayBadgeCategory.NYMEX,
            [SecondaryOverseasComex] = DelayBadgeCategory.COMEX,
            [SecondaryOverseasCbot] = DelayBadgeCategory.CBOT,
            [SecondaryOverseasNyIce] = DelayBadgeCategory.NewYorkICE,
            [SecondaryOverseasLondonIce] = DelayBadgeCategory.LondonICE,
            [SecondaryOverseasLme] = DelayBadgeCategory.LME,
            [SecondaryOverseasHkex] = DelayBadgeCategory.HKEX,
            [SecondaryOverseasSgx] = DelayBadgeCategory.SGX,
            [SecondaryOverseasBmd] = DelayBadgeCategory.BMD
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// 判断市场页面是否需要显示延时图标。
    /// </summary>
    public static bool ShouldShowForMarketTab(string? primaryKey, string? secondaryKey)
    {
        if (!string.Equals(primaryKey, PrimaryOverseas, StringComparison.Ordinal))
            return false;

        // A null secondary key becomes the empty string, which has no entry, so the result is
        // false.
        return SecondaryDelayCategories.TryGetValue(secondaryKey ?? string.Empty, out DelayBadgeCategory category) &&
            ShouldShowCore(category);
    }

    /// <summary>
    /// 判断商品品种是否需要显示延时图标。
    /// </summary>
    public static bool ShouldShowForSecurity(Security? security)
    {
        // Equity markets skip the category table and use the equity delay rule with the current
        // user's permission.
        if (!Security.IsNullOrBad(security) && security.Market.IsEquityStockMarket())
            return EquityQuoteCapabilities.IsDelayed(security.Market, CurrentUser.UserPermission);

        if (Security.IsNullOrBad(security) || !TryResolveSecurityCategory(security.Market, out DelayBadgeCategory category))
            return false;

        return ShouldShowCore(category);
    }

    /// <summary>
    /// Maps a security's market to a category. Only seven of the eleven categories can come from
    /// here, so LME, New York ICE, SGX and BMD badges appear only on market tabs.
    /// </summary>
    private static bool TryResolveSecurityCategory(Market market, out DelayBadgeCategory category)
    {
        if (market == Markets.ForeignFutures)
        {
            category = DelayBadgeCategory.OuterContinuous;
            return true;
        }

        if (market == Markets.LondonIce)
        {
            category = DelayBadgeCategory.LondonICE;
            return true;
        }

        if (market.IsHongKongFutures())
        {
            category = DelayBadgeCategory.HKEX;
            return true;
        }

        if (market == Markets.SpecialFutures || market == Markets.UMEF)
        {
            category = DelayBadgeCategory.CME;
            return true;
        }

        if (market == Markets.UNXF)
        {
            category = DelayBadgeCategory.NYMEX;
            return true;
        }

        if (market == Markets.UCXF)
        {
            category = DelayBadgeCategory.COMEX;
            return true;
        }

        if (market == Markets.UCTF)
        {
            category = DelayBadgeCategory.CBOT;
            return true;
        }

        category = default;
        return false;
    }

    /// <summary>
    /// 延时图标显示规则。
    /// </summary>
    private static bool ShouldShowCore(DelayBadgeCategory category)
    {
        // Both entry points meet here: a badge needs the category enabled in config and no
        // realtime access for it.
        if (!IsDelayCategoryEnabled(category))
            return false;

        return !HasRealtimePermission(category);
    }

    private static bool IsDelayCategoryEnabled(DelayBadgeCategory category)
    {
        // A missing config enables every category. A config that is present but not available, or
        // that has a blank value, disables all of them.
        OperationConfig? config = OperationManager.Getinstance().GetOperationConfigSync(FutureOperationType.IsDelayTab);
        if (config == null)
            return true;

        if (config.IsAvailable != 1 || string.IsNullOrWhiteSpace(config.Value))
            return false;

        int targetValue = (int)category;
        // Value is a comma list of enum numbers. For example, "1, 18, x" enables LME and CME, and
        // the unparsable "x" is ignored.
        return config.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Any(value => int.TryParse(value, out int parsedValue) && parsedValue == targetValue);
    }

    private static bool HasRealtimePermission(DelayBadgeCategory category)
    {
        // Categories with no realtime flag always return false, so their badge shows whenever the
        // category is enabled. A null permission object also counts as no realtime access.
        return category switch
        {
            DelayBadgeCategory.LME or
            DelayBadgeCategory.HKEX or
            DelayBadgeCategory.LondonICE or
            DelayBadgeCategory.NewYorkICE or
            DelayBadgeCategory.SGX or
            DelayBadgeCategory.BMD or
            DelayBadgeCategory.OuterContinuous => false,
            DelayBadgeCategory.CME => CurrentUser.UserPermission?.IsCMERealtime == true,
            DelayBadgeCategory.NYMEX => CurrentUser.UserPermission?.IsNYMEXRealtime == true,
            DelayBadgeCategory.COMEX => CurrentUser.UserPermission?.IsCOMEXRealtime == true,
            DelayBadgeCategory.CBOT => CurrentUser.UserPermission?.IsCBOTRealtime == true,
            _ => false
        };
    }

    /// <summary>
    /// The numeric values are what the operation config lists, so renumbering a member changes
    /// which categories the config enables.
    /// </summary>
    private enum DelayBadgeCategory
    {
        LME = 1,
        HKEX = 2,
        NYMEX = 3,
        COMEX = 4,
        CBOT = 5,
        NewYorkICE = 6,
        LondonICE = 7,
        SGX = 8,
        BMD = 9,
        OuterContinuous = 10,
        CME = 18
    }
}
