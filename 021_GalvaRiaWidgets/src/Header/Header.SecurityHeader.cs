/*
 * Builds immutable display snapshots for a security header: one record bundles name, code, market,
 * price texts with their brush resource keys, classification flags and a list of label/text/brush
 * detail items. Empty and Placeholder both clear every flag and use CreatePlaceholderDetailItems
 * for the details. Empty uses empty strings for the name, code and price texts, while Placeholder
 * shows the security code and "--". The detail list is a fresh array on each call, but Empty keeps
 * the one built when the type initializes.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.Widgets.Header;

/// <summary>
/// 证券头部信息快照。
/// </summary>
/// <param name="Security">证券信息。</param>
/// <param name="Name">证券名称。</param>
/// <param name="DisplayCode">显示代码。</param>
/// <param name="MarketText">市场名称。</param>
/// <param name="LatestText">最新价文本。</param>
/// <param name="LatestBrushKey">最新价前景色资源键。</param>
/// <param name="RiseAmountText">涨跌文本。</param>
/// <param name="RiseAmountBrushKey">涨跌文本前景色资源键。</param>
/// <param name="RisePercentageText">涨跌幅文本。</param>
/// <param name="RisePercentageBrushKey">涨跌幅文本前景色资源键。</param>
/// <param name="IsDomesticFuturesMarket">是否国内期货行情。</param>
/// <param name="IsOverseasMarket">是否海外市场证券。</param>
/// <param name="IsDelayed">证券是否延时。</param>
/// <param name="IsMainContract">是否主力合约（MainContract）。</param>
/// <param name="IsCommodityIndex">是否商品指数（CommodityIndex）。</param>
/// <param name="IsArbitrage">是否常规跨品种/跨期套利（Arbitrage）。</param>
/// <param name="IsDiyArbitrage">是否 DIY 跨期套利（DiyArbitrage）。</param>
/// <param name="DetailItems">实时行情面板标签与展示文本。</param>
internal sealed record SecurityHeaderSnapshot(
    Security Security,
    string Name,
    string DisplayCode,
    string MarketText,
    string LatestText,
    string LatestBrushKey,
    string RiseAmountText,
    string RiseAmountBrushKey,
    string RisePercentageText,
    string RisePercentageBrushKey,
    bool IsDomesticFuturesMarket,
    bool IsOverseasMarket,
    bool IsDelayed,
    bool IsMainContract,
    bool IsCommodityIndex,
    bool IsArbitrage,
    bool IsDiyArbitrage,
    IReadOnlyList<SecurityHeaderDetailItem> DetailItems)
{
    #region [ 常量字段 ]

    /// <summary>
    /// Must stay above Empty, because static fields initialize in text order and Empty's
    /// initializer calls CreatePlaceholderDetailItems, which would read a null array if this came
    /// later. The 15 labels fix the count and order of the detail items.
    /// </summary>
    private static readonly string[] DetailLabels =
    [
        "开盘", "涨停", "跌停", "最高", "均价", "日增仓", "昨持仓", "持仓",
        "振幅", "量比", "最低", "现手", "成交量", "成交额", "外盘"
    ];

    #endregion

    #region [ 属性 ]

    /// <summary>
    /// 空快照。
    /// </summary>
    public static readonly SecurityHeaderSnapshot Empty = new(
        Security.BadSecurity,
        string.Empty,
        string.Empty,
        string.Empty,
        string.Empty,
        "Brush.TextSecondary",
        string.Empty,
        "Brush.TextSecondary",
        string.Empty,
        "Brush.TextSecondary",
        false,
        false,
        false,
        false,
        false,
        false,
        false,
        CreatePlaceholderDetailItems());

    #endregion

    #region [ 实用方法 ]

    /// <summary>
    /// 创建待接行情数据的占位快照。
    /// </summary>
    /// <param name="security">证券信息。</param>
    /// <returns>证券头部信息快照。</returns>
    public static SecurityHeaderSnapshot Placeholder(Security security)
    {
        // The code string fills both Name and DisplayCode until quote data supplies a real name.
        var code = security.Code.ToString();

        // Positional arguments follow the record's parameter order, so the three "--" texts are
        // LatestText, RiseAmountText and RisePercentageText, each paired with the secondary brush
        // key.
        return new SecurityHeaderSnapshot(
            security,
            code,
            code,
            string.Empty,
            "--",
            "Brush.TextSecondary",
            "--",
            "Brush.TextSecondary",
            "--",
            "Brush.TextSecondary",
            false,
            false,
            false,
            false,
            false,
            false,
            false,
            CreatePlaceholderDetailItems());
    }

    /// <summary>
    /// 创建实时行情面板标签与动态文本的占位组合。
    /// </summary>
    /// <returns>实时行情面板显示项。</returns>
    public static IReadOnlyList<SecurityHeaderDetailItem> CreatePlaceholderDetailItems()
    {
        // Sized from DetailLabels, so adding a label adds an item with no other change; with 15
        // labels, items[0] is ("开盘", "--", "Brush.TextSecondary").
        var items = new SecurityHeaderDetailItem[DetailLabels.Length];
        for (var index = 0; index < DetailLabels.Length; index++)
        {
            items[index] = new SecurityHeaderDetailItem(
                DetailLabels[index],
                "--",
                "Brush.TextSecondary");
        }

        // The array is returned as IReadOnlyList, and callers get a separate instance per call.
        return items;
    }

    #endregion
}

/// <summary>
/// 实时行情面板单项显示数据。
/// </summary>
/// <param name="Label">标签文本。</param>
/// <param name="Text">动态文本。</param>
/// <param name="BrushKey">动态文本前景色资源键。</param>
internal sealed record SecurityHeaderDetailItem(string Label, string Text, string BrushKey);
