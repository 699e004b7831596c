/*
 * Works out how many decimal places a security's price is shown with and formats prices with them.
 * ResolveDisplayDigits checks for a null or bad security, then DIY arbitrage markets, then the
 * shared dynamic rule table, then market configuration. RefreshDynamicRulesAsync fills that table
 * from the cache file, so until it succeeds, securities outside DIY arbitrage markets use market
 * configuration.
 */
using System.Collections.Concurrent;
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Business.CodeDecimal;

/// <summary>
/// 证券价格的显示小数位。DIY 套利合约用合约自带的位数；其余证券先看按市场下发的动态规则
/// （缓存在 AppPaths.GetMarketDecimalRulesPath()，市场名 → 位数），没有规则时用市场配置的
/// DecimalDigits。没有可用证券时按 2 位显示。
/// </summary>
public static class CodeDecimalHelper
{
    private const uint FallbackDigits = 2;

    /// <summary>
    /// Concurrent so that lookups can run while a refresh rewrites the table; market names match
    /// ignoring case.
    /// </summary>
    private static readonly ConcurrentDictionary<string, uint> DynamicRules = new(StringComparer.OrdinalIgnoreCase);

    public static uint ResolveDisplayDigits(Security? security)
    {
        if (security is null || Security.IsNullOrBad(security))
        {
            return FallbackDigits;
        }

        if (security.Market.IsDiyArbitrageMarket())
        {
            return DiyArbitrageContractManager.TryGetDiyArbitrageCodeDecimal(security);
        }

        // A rule overrides market configuration; for example, a cached entry of 3 for a market
        // gives every one of its securities three digits.
        return DynamicRules.TryGetValue(security.Market.ToString(), out var digits)
            ? digits
            : MarketEx.Info(security.Market).DecimalDigits;
    }

    /// <summary>
    /// 数值格式串，例如 3 位小数为 "F3"。
    /// </summary>
    public static string BuildDisplayFormat(Security? security)
        => "F" + ResolveDisplayDigits(security);

    public static string FormatDisplayPrice(Security? security, double price)
        => price.ToString(BuildDisplayFormat(security));

    /// <summary>
    /// 重新读取市场小数位规则缓存；文件缺失或无法解析时保留当前规则。
    /// </summary>
    public static async Task RefreshDynamicRulesAsync(CancellationToken cancellationToken = default)
    {
        var path = AppPaths.GetMarketDecimalRulesPath();
        if (!File.Exists(path))
        {
            return;
        }

        var json = await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false);
        var rules = JsonHelper.DeserializeObjectByString<Dictionary<string, uint>>(json);
        if (rules is null)
        {
            LogHelper.Quote.LogWarn("[CodeDecimalHelper] 市场小数位规则缓存无法解析: " + path);
            return;
        }

        // Markets absent from the new file lose their rule and fall back to market configuration.
        DynamicRules.Clear();
        foreach (var rule in rules)
        {
            DynamicRules[rule.Key] = rule.Value;
        }
    }
}
