/*
 * Turns a security and its cached quote field dictionary into a bindable SecurityHeaderSnapshot
 * for a quote header. The snapshot holds the title, display code, exchange text, latest price,
 * rise amount and percentage with brush resource keys, six tag flags, and an ordered list of
 * label/value detail items. Build is the only entry point: it guards against a bad security or a
 * missing field cache, then calls private static resolvers that read only the security and the
 * dictionary. Because the class has no fields and the resolvers share no state, they can run in
 * any order. Text formatting is delegated to FieldTextConverter and color keys to
 * FieldColorKeyConverter, wrapped so that a thrown exception becomes a fallback key. Names and
 * display codes fall back from the field cache to the code table and then to the raw code.
 */
using GalvaRia.Business.DiyArbitrage;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.MarketClassification;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets.Header;

/// <summary>
/// 标的头部快照构建器。
/// 该类只负责把当前标的信息组织成可直接绑定的展示模型，
/// 不直接处理画刷、布局或命令行为。
/// </summary>
internal sealed class SecurityHeaderSnapshotBuilder
{
    /// <summary>
    /// 构建头部展示快照。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <param name="fields">本地缓存中的行情字段集合；设计态允许为 null。</param>
    /// <param name="includeDetailItems">是否同时构建细节字段列表。</param>
    /// <returns>可直接供页面绑定的头部快照。</returns>
    public SecurityHeaderSnapshot Build(Security security, Dictionary<QuoteField, object>? fields, bool includeDetailItems = true)
    {
        // A null or bad security short-circuits to the shared empty snapshot, so no resolver below
        // ever receives an invalid security.
        if (Security.IsNullOrBad(security))
        {
            return SecurityHeaderSnapshot.Empty;
        }

        // With no field cache, only equity stock markets continue; every other market gets a
        // placeholder snapshot built from the security alone.
        if (fields is null)
        {
            if (!security.Market.IsEquityStockMarket())
            {
                return SecurityHeaderSnapshot.Placeholder(security);
            }

            // An empty dictionary replaces null so every helper can take a non-nullable
            // Dictionary. Equity headers are then formatted as if no field had arrived, while the
            // name and code still come from the code table or the raw code.
            fields = [];
        }

        // 主标题优先沿用字段缓存里的 security_name；
        // 若字段中没有名称，再退化到代码表的静态名称查询兜底。
        var title = ResolveName(security, fields);
        var displayCode = ResolveDisplayCode(security);
        // The tuple is deconstructed by position, and ResolveTags returns six bools, so reordering
        // either side would swap flags without any compile error.
        var (isDomesticFuturesMarket, isFxMarket, isIndexFuturesMainContract, isCommodityIndexMarket, isArbitrageMarket, isDiyArbitrageMarket) = ResolveTags(security);
        var needsOverseasDelayBadge = OverseasDelayBadgeHelper.ShouldShowForSecurity(security);
        var marketText = ResolveMarketText(security);
        var latestText = FieldTextConverter.Convert(security, QuoteFields.latest, fields, FieldValueFormat.market_precise);
        // The latest price is colored with the rise_fall_by_preclose mode, while the rise texts
        // use rise_fall_by_zero; any exception from the color converter yields Brush.TextSecondary
        // through ResolveBrushKey.
        var latestBrushKey = ResolveBrushKey(security, QuoteFields.latest, fields, FieldValueColor.rise_fall_by_preclose, "Brush.TextSecondary", latestText);

        var (amountText, percentageText, amountBrushKey, percentageBrushKey) = ResolveRiseTexts(security, fields);
        // When the caller passes false, no detail field is read or formatted, and the snapshot
        // carries an empty list.
        var detailItems = includeDetailItems
            ? BuildDetailItems(security, fields)
            : [];

        // Arguments are positional, and the rise values are passed as text then brush for the
        // amount and then for the percentage, which differs from the tuple order of
        // ResolveRiseTexts. Since all of them are strings, a misplaced argument still compiles.
        return new SecurityHeaderSnapshot(
            security,
            title,
            displayCode,
            marketText,
            latestText,
            latestBrushKey,
            amountText,
            amountBrushKey,
            percentageText,
            percentageBrushKey,
            isDomesticFuturesMarket,
            isFxMarket,
            needsOverseasDelayBadge,
            isIndexFuturesMainContract,
            isCommodityIndexMarket,
            isArbitrageMarket,
            isDiyArbitrageMarket,
            detailItems);
    }

    /// <summary>
    /// 构建不同市场对应的头部细节字段列表。
    /// 这里先完整收敛字段选择、格式和颜色判定，后续页面无需再逐市场拼接 UI 控件。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <param name="fields">本地缓存中的行情字段集合。</param>
    /// <returns>有序的头部细节字段列表。</returns>
    private static IReadOnlyList<SecurityHeaderDetailItem> BuildDetailItems(Security security, Dictionary<QuoteField, object> fields)
    {
        // Branches are tested in order and the first match returns, so a market counted as an
        // index gets this seven-item list even if a later test would also match. Each list's order
        // is the display order handed to the page.
        if (security.Market.IsIndexMarket())
        {
            return
            [
                CreateDetailItem("今开", security, QuoteFields.open, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("昨收", security, QuoteFields.prev_close, fields, FieldValueFormat.market_precise, FieldValueColor.plain),
                CreateDetailItem("最高", security, QuoteFields.high, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("最低", security, QuoteFields.low, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("振幅", security, QuoteFields.amplitude, fields, FieldValueFormat.percentage, FieldValueColor.plain),
                CreateDetailItem("成交量", security, QuoteFields.transaction_volume, fields, FieldValueFormat.market_volume, FieldValueColor.plain),
                CreateDetailItem("成交额", security, QuoteFields.transaction_amount, fields, FieldValueFormat.money, FieldValueColor.plain),
            ];
        }

        // Overseas stocks are tested before the general equity branch, so they get this
        // twelve-item list with price-to-book, JLR and TTM price-earnings instead of the domestic
        // equity set.
        if (IsOverseasStock(security))
        {
            return
            [
                CreateDetailItem("昨收", security, QuoteFields.prev_close, fields, FieldValueFormat.market_precise, FieldValueColor.plain),
                CreateDetailItem("振幅", security, QuoteFields.amplitude, fields, FieldValueFormat.percentage, FieldValueColor.plain),
                CreateDetailItem("总量", security, QuoteFields.transaction_volume, fields, FieldValueFormat.market_volume, FieldValueColor.plain),
                CreateDetailItem("今开", security, QuoteFields.open, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("换手率", security, QuoteFields.turnover_rate, fields, FieldValueFormat.percentage, FieldValueColor.plain),
                CreateDetailItem("金额", security, QuoteFields.transaction_amount, fields, FieldValueFormat.money, FieldValueColor.plain),
                CreateDetailItem("最高", security, QuoteFields.high, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("市净率", security, QuoteFields.price_to_book_ratio, fields, FieldValueFormat.precise, FieldValueColor.plain),
                CreateDetailItem("净利润", security, QuoteFields.JLR, fields, FieldValueFormat.money, FieldValueColor.plain),
                CreateDetailItem("最低", security, QuoteFields.low, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("市盈(TTM)", security, QuoteFields.price_earnings_ttm, fields, FieldValueFormat.precise, FieldValueColor.plain),
                CreateDetailItem("总市值", security, QuoteFields.market_capitalization, fields, FieldValueFormat.money, FieldValueColor.plain)
            ];
        }

        if (security.Market.IsEquityStockMarket())
        {
            // The flag chooses the label and the field together: true gives "市盈(动)" reading
            // price_to_earning_ratio_new, false gives "市盈(TTM)" reading price_earnings_ttm.
            var usesDynamicPe = security.Market.IsChinaStock() || security.Market.IsOneOfHongkong();
            return
            [
                CreateDetailItem("今开", security, QuoteFields.open, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("昨收", security, QuoteFields.prev_close, fields, FieldValueFormat.market_precise, FieldValueColor.plain),
                CreateDetailItem("最高", security, QuoteFields.high, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("最低", security, QuoteFields.low, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
                CreateDetailItem("成交量", security, QuoteFields.transaction_volume, fields, FieldValueFormat.market_volume, FieldValueColor.plain),
                CreateDetailItem("成交额", security, QuoteFields.transaction_amount, fields, FieldValueFormat.money, FieldValueColor.plain),
                CreateDetailItem("换手率", security, QuoteFields.turnover_rate, fields, FieldValueFormat.percentage, FieldValueColor.plain),
                CreateDetailItem("振幅", security, QuoteFields.amplitude, fields, FieldValueFormat.percentage, FieldValueColor.plain),
                CreateDetailItem("量比", security, QuoteFields.volume_ratio, fields, FieldValueFormat.money, FieldValueColor.plain),
                CreateDetailItem("总市值", security, QuoteFields.market_capitalization, fields, FieldValueFormat.money, FieldValueColor.plain),
                CreateDetailItem(usesDynamicPe ? "市盈(动)" : "市盈(TTM)", security, usesDynamicPe ? QuoteFields.price_to_earning_ratio_new : QuoteFields.price_earnings_ttm, fields, FieldValueFormat.precise, FieldValueColor.plain),
                CreateDetailItem("均价", security, QuoteFields.average_price, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose)
            ];
        }

        // Any market not matched above gets this fifteen-item futures-style list with limit prices
        // and positions. Only the average, "现手" and volume fields switch by
        // ShouldUseWpfFuturesFieldSet; the rest are fixed. Daily position increase is colored
        // against zero.
        return
        [
            CreateDetailItem("开盘", security, QuoteFields.open, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
            CreateDetailItem("涨停", security, QuoteFields.upperlim, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
            CreateDetailItem("跌停", security, QuoteFields.lowerlim, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
            CreateDetailItem("最高", security, QuoteFields.high, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
            CreateDetailItem("均价", security, ResolveAverageField(security), fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
            CreateDetailItem("日增仓", security, QuoteFields.position_increase_daily, fields, FieldValueFormat.market_volume, FieldValueColor.rise_fall_by_zero),
            CreateDetailItem("昨持仓", security, QuoteFields.pre_posistion, fields, FieldValueFormat.market_volume, FieldValueColor.plain),
            CreateDetailItem("持仓", security, QuoteFields.position, fields, FieldValueFormat.market_volume, FieldValueColor.plain),
            CreateDetailItem("振幅", security, QuoteFields.amplitude, fields, FieldValueFormat.percentage, FieldValueColor.plain),
            CreateDetailItem("量比", security, QuoteFields.volume_ratio, fields, FieldValueFormat.money, FieldValueColor.plain),
            CreateDetailItem("最低", security, QuoteFields.low, fields, FieldValueFormat.market_precise, FieldValueColor.rise_fall_by_preclose),
            CreateDetailItem("现手", security, ResolveLatestTransactionVolumeField(security), fields, FieldValueFormat.market_volume, FieldValueColor.plain),
            CreateDetailItem("成交量", security, ResolveTransactionVolumeField(security), fields, FieldValueFormat.market_volume, FieldValueColor.plain),
            CreateDetailItem("成交额", security, QuoteFields.transaction_amount, fields, FieldValueFormat.money, FieldValueColor.plain),
            CreateDetailItem("外盘", security, QuoteFields.out_volume, fields, FieldValueFormat.market_volume, FieldValueColor.plain)
        ];
    }

    /// <summary>
    /// 判断是否属于使用海外股票细节项规则的标的。
    /// </summary>
    /// <param name="security">目标标的。</param>
    /// <returns>是否属于海外股票。</returns>
    internal static bool IsOverseasStock(Security security)
    {
        // Being internal, this test can be reused within the assembly. It is true for any Hong
        // Kong or US market and for exactly one other market value.
        return security.Market.IsOneOfHongkong()
            || security.Market.IsOneOfUsa()
            || security.Market == Markets.UKQBYG;
    }

    /// <summary>
    /// 读取字段值并构建细节项。
    /// 若字段未到达，则显示占位值并回退到次级文本色，避免外部列表出现空字段。
    /// </summary>
    /// <param name="label">显示标签。</param>
    /// <param name="security">当前标的。</param>
    /// <param name="field">目标字段。</param>
    /// <param name="fields">本地缓存中的行情字段集合。</param>
    /// <param name="format">文本格式方式。</param>
    /// <param name="colorMode">颜色判定方式。</param>
    /// <returns>已格式化的细节项。</returns>
    private static SecurityHeaderDetailItem CreateDetailItem(
        string label,
        Security security,
        QuoteField field,
        Dictionary<QuoteField, object> fields,
        FieldValueFormat format,
        FieldValueColor colorMode)
    {
        // The text is formatted first because the color step needs it, both to detect a
        // placeholder and as input to the color converter.
        var displayText = FieldTextConverter.Convert(security, field, fields, format);
        // When the formatted text is a placeholder, color resolution is skipped and the item uses
        // the secondary brush, so a missing field never gets a rise or fall color.
        var brushKey = FieldTextConverter.IsPlaceholderText(displayText)
            ? "Brush.TextSecondary"
            : ResolveBrushKey(security, field, fields, colorMode, "Brush.TextSecondary", displayText);
        // Every detail item built here passes false as its last constructor argument.
        return new SecurityHeaderDetailItem(label, displayText, brushKey, false);
    }

    /// <summary>
    /// 判断期货/现货/期权类标的是否切换到期货细节字段集合。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <returns>是否应使用期货字段集合。</returns>
    internal static bool ShouldUseWpfFuturesFieldSet(Security security)
    {
        // True for futures, spot or option markets. Within this builder it only affects the three
        // field resolvers, which are called solely from the fallback detail list.
        return security.Market.IsFutureOrSpot() || security.Market.IsOption();
    }

    /// <summary>
    /// 解析均价优先使用的字段类型。
    /// 期货类标的优先使用 index_futures_average，其余标的使用普通均价字段。
    /// </summary>
    /// <param name="security">目标标的。</param>
    /// <returns>应优先读取的均价字段。</returns>
    private static QuoteField ResolveAverageField(Security security)
    {
        // For example, an option market reading the fallback list gets index_futures_average,
        // while a fallback market that is not futures, spot or option gets average_price.
        return ShouldUseWpfFuturesFieldSet(security)
            ? QuoteFields.index_futures_average
            : QuoteFields.average_price;
    }

    /// <summary>
    /// 解析“现手”字段。
    /// 期货类标的使用 latest_transaction_volume_shou；
    /// 其余标的继续沿用 latest_transaction_volume。
    /// </summary>
    /// <param name="security">目标标的。</param>
    /// <returns>用于“现手”展示的字段。</returns>
    private static QuoteField ResolveLatestTransactionVolumeField(Security security)
    {
        // Same switch as the average field: futures, spot and option markets read the _shou
        // variant.
        return ShouldUseWpfFuturesFieldSet(security)
            ? QuoteFields.latest_transaction_volume_shou
            : QuoteFields.latest_transaction_volume;
    }

    /// <summary>
    /// 解析“成交量”字段。
    /// 期货类标的使用 TransactionVolume 字段，其余标的使用 transaction_volume。
    /// </summary>
    /// <param name="security">目标标的。</param>
    /// <returns>用于“成交量”展示的字段。</returns>
    private static QuoteField ResolveTransactionVolumeField(Security security)
    {
        // The two volume fields differ only in name casing, so they are easy to confuse when
        // editing; futures, spot and option markets read TransactionVolume.
        return ShouldUseWpfFuturesFieldSet(security)
            ? QuoteFields.TransactionVolume
            : QuoteFields.transaction_volume;
    }

    /// <summary>
    /// 解析头部涨跌文本与颜色。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <param name="fields">行情字段缓存。</param>
    /// <returns>涨跌额与涨跌幅的文本及颜色。</returns>
    private static (string AmountText, string PercentageText, string AmountBrushKey, string PercentageBrushKey) ResolveRiseTexts(Security security, Dictionary<QuoteField, object> fields)
    {
        // Both texts are formatted before any color is resolved so that each brush call receives
        // its own display text.
        var amountText = FieldTextConverter.Convert(security, QuoteFields.rise_amount, fields, FieldValueFormat.market_precise);
        var percentageText = FieldTextConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueFormat.percentage);

        // Both rise values are colored against zero rather than against the previous close, and
        // each falls back to Brush.TextSecondary independently.
        var amountBrushKey = ResolveBrushKey(security, QuoteFields.rise_amount, fields, FieldValueColor.rise_fall_by_zero, "Brush.TextSecondary", amountText);
        var percentageBrushKey = ResolveBrushKey(security, QuoteFields.rise_percentage, fields, FieldValueColor.rise_fall_by_zero, "Brush.TextSecondary", percentageText);
        return (amountText, percentageText, amountBrushKey, percentageBrushKey);
    }

    /// <summary>
    /// 解析并收口文本颜色键。
    /// 颜色判定出现异常时统一回退到指定颜色键，避免设计态或异常数据下出现非法画刷键告警。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <param name="field">目标字段。</param>
    /// <param name="fields">行情字段缓存。</param>
    /// <param name="mode">期望使用的颜色判定方式。</param>
    /// <param name="fallback">颜色判定失败时使用的回退颜色键。</param>
    /// <param name="displayText">已格式化的显示文本。</param>
    /// <returns>经过收口后的资源键。</returns>
    private static string ResolveBrushKey(
        Security security,
        QuoteField field,
        Dictionary<QuoteField, object> fields,
        FieldValueColor mode,
        string fallback,
        string? displayText = null)
    {
        // The bare catch swallows every exception from the color converter and returns the
        // caller's fallback; all callers in this class pass Brush.TextSecondary. The final false
        // argument is the same for every call.
        try
        {
            return FieldColorKeyConverter.Convert(
                security,
                field,
                fields,
                mode,
                displayText,
                false);
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// 解析标的名称。
    /// 若字段集中尚未包含名称，则查询代码表名称，再退回当前 Security 的 Code 值，保证设计态和异常数据下仍有稳定文本输出。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <param name="fields">本地缓存中的行情字段集合。</param>
    /// <returns>标的名称；若字段和代码表中都没有，则回退为代码文本。</returns>
    private static string ResolveName(Security security, Dictionary<QuoteField, object> fields)
    {
        // DIY arbitrage contracts take their name only from the contract manager, never from the
        // field cache or code table. If no contract is found, the raw code is shown.
        if (security.Market.IsDiyArbitrageMarket())
        {
            return DiyArbitrageContractManager.TryGetDiyArbitrageContract(security)?.Name ?? security.Code.ToString();
        }

        // A cached name counts only when it is non-null, not whitespace and not the literal "--".
        // For example, a cached "--" falls through to the code table lookup.
        if (fields.TryGetValue(QuoteFields.security_name, out var nameValue) && nameValue is not null)
        {
            // ToString on an object may return null, so an empty string stands in and is then
            // rejected by the whitespace test below.
            var nameText = nameValue.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(nameText) && nameText != "--")
            {
                return nameText;
            }
        }

        // The code table is looked up by code string and market; a blank result falls through, so
        // this path ends with the code string as the title.
        var staticSecurityName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
        if (!string.IsNullOrWhiteSpace(staticSecurityName))
        {
            return staticSecurityName;
        }

        return security.Code.ToString();
    }

    /// <summary>
    /// 解析显示代码。
    /// 优先使用期权专用显示代码逻辑，以保证真实代码与显示代码不一致的场景可正确展示。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <returns>用于头部标题区展示的显示代码。</returns>
    private static string ResolveDisplayCode(Security security)
    {
        // Options try their dedicated display code first. If it is blank, an option market that
        // also counts as China futures or arbitrage still tries the code model below; otherwise it
        // ends with the raw code.
        if (security.Market.IsOption())
        {
            var optionDisplayCode = CodeDBManager.GetOptionDisplayCode(security);
            if (!string.IsNullOrWhiteSpace(optionDisplayCode))
            {
                return optionDisplayCode;
            }
        }

        if (security.Market.IsChinaFutures() || security.Market.IsArbitrageMarket())
        {
            // GetCodeModel may return null here, and the null-conditional plus whitespace test
            // covers both a missing model and a blank DisplayCode.
            var codeModel = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
            if (!string.IsNullOrWhiteSpace(codeModel?.DisplayCode))
            {
                return codeModel.DisplayCode;
            }
        }

        return security.Code.ToString();
    }

    /// <summary>
    /// 解析头部标签显示状态。
    /// 套利市场单独展示“套利”标签，避免继续退回到国内期货、外汇或主力合约逻辑。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <returns>各类标签是否显示。</returns>
    private static (bool IsDomesticFuturesMarket, bool IsFxMarket, bool IsIndexFuturesMainContract, bool IsCommodityIndexMarket, bool IsArbitrageMarket, bool IsDiyArbitrageMarket) ResolveTags(Security security)
    {
        // Because && short-circuits, the main contract lookup runs only for home futures markets,
        // and other markets never touch the MainContractClass instance.
        var isIndexFuturesMainContract = security.Market.IsHomeFutures() && MainContractClass.Getinstance().IsMainContract(security);
        // The order must match the deconstruction in Build: domestic futures, FX, main contract,
        // commodity index, arbitrage, DIY arbitrage. Each flag is computed independently, so
        // several can be true for the same market.
        return (IsDomesticFuturesHeaderMarket(security.Market),
            security.Market.IsForeignExchange(),
            isIndexFuturesMainContract,
            security.Market == Markets.CommodityIndex,
            security.Market.IsArbitrageMarket(),
            security.Market.IsDiyArbitrageMarket());
    }

    /// <summary>
    /// 判断当前市场是否属于显示国内期货标签的范围。
    /// 包含国内期货及国内期权市场。
    /// </summary>
    /// <param name="market">当前市场信息。</param>
    /// <returns>是否属于国内期货头部标签展示范围。</returns>
    private static bool IsDomesticFuturesHeaderMarket(Market market)
    {
        // True for any market IsDomesticFuture accepts plus the seven listed option markets, so
        // those option markets get the same tag as domestic futures.
        return market.IsDomesticFuture()
               || market.IsOneOf(
                   Markets.IndexOption,
                   Markets.SHOption,
                   Markets.DLOption,
                   Markets.DLSOption,
                   Markets.ZZOption,
                   Markets.ZZSOption,
                   Markets.GZOption);
    }

    /// <summary>
    /// 解析市场展示文本。
    /// 为国内期货与期权市场补齐交易所短名映射，避免继续回退到 UNAM/USAM 之类的历史链路名称。
    /// </summary>
    /// <param name="security">当前标的。</param>
    /// <returns>头部市场文本。</returns>
    private static string ResolveMarketText(Security security)
    {
        // DIY arbitrage is checked before everything else, so it always shows empty market text.
        if (security.Market.IsDiyArbitrageMarket())
        {
            return string.Empty;
        }

        // Exact market comparisons map groups of futures, option and other markets to exchange
        // short names, and the first matching group wins.
        if (security.Market == Markets.IndexFuture || security.Market == Markets.IndexOption)
        {
            return "中金所";
        }

        if (security.Market == Markets.ShangHaiFutures || security.Market == Markets.SHOption || security.Market == Markets.USAM)
        {
            return "上期所";
        }

        if (security.Market == Markets.UNAM)
        {
            return "上能源";
        }

        if (security.Market == Markets.DaLianFutures
            || security.Market == Markets.DaLianAvgFutures
            || security.Market == Markets.DLOption
            || security.Market == Markets.DLSOption
            || security.Market == Markets.UDFM)
        {
            return "大商所";
        }

        if (security.Market == Markets.ZhengZhouFutures
            || security.Market == Markets.ZZOption
            || security.Market == Markets.ZZSOption
            || security.Market == Markets.UZFM)
        {
            return "郑商所";
        }

        if (security.Market == Markets.GuangZhouFutures || security.Market == Markets.GZOption || security.Market == Markets.UGAM)
        {
            return "广期所";
        }

        if (security.Market == Markets.CommodityIndex)
        {
            return "商品指数";
        }

        // An arbitrage market that matched none of the exchange groups above gets empty text
        // instead of reaching MarketEx.
        if (security.Market.IsArbitrageMarket())
        {
            return string.Empty;
        }

        // The general path prefers ShortPrompt but rejects the value "指数", falling to Name and
        // then to the market's own ToString. For example, ShortPrompt "指数" with a blank Name
        // yields security.Market.ToString().
        var marketInfo = MarketEx.Info(security.Market);
        if (!string.IsNullOrWhiteSpace(marketInfo.ShortPrompt) && marketInfo.ShortPrompt != "指数")
        {
            return marketInfo.ShortPrompt;
        }

        if (!string.IsNullOrWhiteSpace(marketInfo.Name))
        {
            return marketInfo.Name;
        }

        return security.Market.ToString();
    }
}
