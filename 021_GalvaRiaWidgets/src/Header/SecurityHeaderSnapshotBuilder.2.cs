/*
 * Builds the header snapshot for a security from its quote field map: name, display code, exchange
 * text, latest price, change amount and percentage, tag flags and a list of detail items. Build is
 * the entry point. Each value is formatted through FieldTextConverter and colored through
 * ResolveBrushKey, which falls back to a secondary-text key when the color lookup throws. Futures,
 * spot and option markets read a different field than other markets for average price, latest
 * volume and total volume. The name, display code and exchange text each fall back step by step to
 * the raw security code or market.
 */
namespace GalvaRia.Widgets.Header
{
    using GalvaRia.Business.Formatting;
    using GalvaRia.Business.MarketClassification;
    using GalvaRia.Business.DiyArbitrage;
    using GalvaRia.Model;
    using GalvaRia.ServiceBase.Instruments;
    using GalvaRia.ServiceBase.MarketData;
    using System.Collections.Generic;

    internal sealed class SecurityHeaderSnapshotBuilder
    {
        /// <summary>
        /// A null or bad security gives Empty. A security whose field map has not arrived yet gives
        /// a Placeholder that still carries the security. Only a non-null map produces a full
        /// snapshot. An empty map is not treated as missing, so every value still goes through the
        /// converters.
        /// </summary>
        public SecurityHeaderSnapshot Build(Security security, Dictionary<QuoteField, object>? fields)
        {
            if (Security.IsNullOrBad(security))
                return SecurityHeaderSnapshot.Empty;

            if (fields == null)
                return SecurityHeaderSnapshot.Placeholder(security);

            var name = ResolveName(security, fields);
            var code = ResolveDisplayCode(security);
            var tags = ResolveTags(security);
            var showOverseasDelayTag = OverseasDelayBadgeHelper.ShouldShowForSecurity(security);
            var market = ResolveMarketText(security);
            var latestText = FieldTextConverter.Convert(security, QuoteFields.latest, fields, FieldValueFormat.PriceOrIndexText);
            // The latest price is colored in Rise mode. The formatted text is passed along with
            // the field, so the color converter sees what will be displayed.
            var latestBrushKey = ResolveBrushKey(
                security,
                QuoteFields.latest,
                fields,
                FieldValueColor.Rise,
                "Brush.TextSecondary",
                latestText);
            var (riseAmountText, risePercentageText, riseAmountBrushKey, risePercentageBrushKey) = ResolveRiseTexts(security, fields);
            var details = BuildDetailItems(security, fields);

            return new SecurityHeaderSnapshot(
                security,
                name,
                code,
                market,
                latestText,
                latestBrushKey,
                riseAmountText,
                riseAmountBrushKey,
                risePercentageText,
                risePercentageBrushKey,
                tags.IsDomestic,
                tags.IsForeign,
                showOverseasDelayTag,
                tags.IsMainContract,
                tags.IsIndexCommodity,
                tags.IsArbitrage,
                tags.IsDiyArbitrage,
                details);
        }

        /// <summary>
        /// The detail list has 15 label/value items in a fixed order. Prices are colored in Rise
        /// mode, daily position increase in Change mode, and volumes, positions, amplitude and
        /// volume ratio in PreClose mode. Average price, latest volume and total volume take their
        /// field from the Resolve...Field helpers below, which pick it by market.
        /// </summary>
        private static IReadOnlyList<SecurityHeaderDetailItem> BuildDetailItems(
            Security security,
            Dictionary<QuoteField, object> fields)
        {
            return
            [
                CreateDetailItem("开盘", security, QuoteFields.open, fields, FieldValueFormat.PriceOrIndex, FieldValueColor.Rise),
                CreateDetailItem("涨停", security, QuoteFields.upperlim, fields, FieldValueFormat.PriceOrIndex, FieldValueColor.Rise),
                CreateDetailItem("跌停", security, QuoteFields.lowerlim, fields, FieldValueFormat.PriceOrIndex, FieldValueColor.Rise),
                CreateDetailItem("最高", security, QuoteFields.high, fields, FieldValueFormat.PriceOrIndex, FieldValueColor.Rise),
                CreateDetailItem("均价", security, ResolveAverageField(security), fields, FieldValueFormat.PriceOrIndex, FieldValueColor.Rise),
                CreateDetailItem("日增仓", security, QuoteFields.position_increase_daily, fields, FieldValueFormat.VolumeNumber, FieldValueColor.Change),
                CreateDetailItem("昨持仓", security, QuoteFields.pre_posistion, fields, FieldValueFormat.VolumeNumber, FieldValueColor.PreClose),
                CreateDetailItem("持仓", security, QuoteFields.position, fields, FieldValueFormat.VolumeNumber, FieldValueColor.PreClose),
                CreateDetailItem("振幅", security, QuoteFields.amplitude, fields, FieldValueFormat.Percentage, FieldValueColor.PreClose),
                CreateDetailItem("量比", security, QuoteFields.volume_ratio, fields, FieldValueFormat.Number, FieldValueColor.PreClose),
                CreateDetailItem("最低", security, QuoteFields.low, fields, FieldValueFormat.PriceOrIndex, FieldValueColor.Rise),
                CreateDetailItem("现手", security, ResolveLatestTransactionVolumeField(security), fields, FieldValueFormat.ShouOrPrice, FieldValueColor.PreClose),
                CreateDetailItem("成交量", security, ResolveTransactionVolumeField(security), fields, FieldValueFormat.VolumeNumber, FieldValueColor.PreClose),
                CreateDetailItem("成交额", security, QuoteFields.transaction_amount, fields, FieldValueFormat.MoneyAmount, FieldValueColor.PreClose),
                CreateDetailItem("外盘", security, QuoteFields.out_volume, fields, FieldValueFormat.VolumeNumber, FieldValueColor.PreClose),
            ];
        }

        private static SecurityHeaderDetailItem CreateDetailItem(
            string label,
            Security security,
            QuoteField field,
            Dictionary<QuoteField, object> fields,
            FieldValueFormat format,
            FieldValueColor colorMode)
        {
            var value = FieldTextConverter.Convert(security, field, fields, format);
            // Placeholder text skips the color converter and always gets the secondary brush. This
            // means an empty cell is never tinted as a rise or a fall.
            var brushKey = FieldTextConverter.IsPlaceholderText(value)
                ? "Brush.TextSecondary"
                : ResolveBrushKey(security, field, fields, colorMode, "Brush.TextSecondary", value);
            return new SecurityHeaderDetailItem(label, value, brushKey);
        }

        /// <summary>
        /// True for futures, spot and option markets, which read the alternative field set in the
        /// three helpers below. It is internal rather than private, so other code in the assembly
        /// can make the same choice.
        /// </summary>
        internal static bool ShouldUseWpfFuturesFieldSet(Security security)
        {
            return MarketTypeExtension.IsFutureOrSpot(security.Market) ||
                   MarketTypeExtension.IsOption(security.Market);
        }

        private static QuoteField ResolveAverageField(Security security)
        {
            return ShouldUseWpfFuturesFieldSet(security)
                ? QuoteFields.index_futures_average
                : QuoteFields.average_price;
        }

        private static QuoteField ResolveLatestTransactionVolumeField(Security security)
        {
            return ShouldUseWpfFuturesFieldSet(security)
                ? QuoteFields.latest_transaction_volume_shou
                : QuoteFields.latest_transaction_volume;
        }

        private static QuoteField ResolveTransactionVolumeField(Security security)
        {
            return ShouldUseWpfFuturesFieldSet(security)
                ? QuoteFields.TransactionVolume
                : QuoteFields.transaction_volume;
        }

        /// <summary>
        /// The change amount is formatted as a price and the change percentage as signed percentage
        /// text. Both are then colored in Change mode, each with the text it was formatted to.
        /// </summary>
        private static (string RiseAmountText, string RisePercentageText, string RiseAmountBrushKey, string RisePercentageBrushKey) ResolveRiseTexts(
            Security security,
            Dictionary<QuoteField, object> fields)
        {
            var riseAmountText = FieldTextConverter.Convert(security, QuoteFields.rise_amount, fields, FieldValueFormat.PriceOrIndex);
            var risePercentageText = FieldTextConverter.Convert(security, QuoteFields.rise_percentage, fields, FieldValueFormat.SignedPercentageText);

            var riseAmountBrushKey = ResolveBrushKey(
                security,
                QuoteFields.rise_amount,
                fields,
                FieldValueColor.Change,
                "Brush.TextSecondary",
                riseAmountText);
            var risePercentageBrushKey = ResolveBrushKey(
                security,
                QuoteFields.rise_percentage,
                fields,
                FieldValueColor.Change,
                "Brush.TextSecondary",
                risePercentageText);

            return (riseAmountText, risePercentageText, riseAmountBrushKey, risePercentageBrushKey);
        }

        /// <summary>
        /// Every exception from the color converter is caught and the fallback key is returned. A
        /// bad or missing field value therefore cannot abort the header build; it only loses its
        /// color.
        /// </summary>
        private static string ResolveBrushKey(
            Security security,
            QuoteField field,
            Dictionary<QuoteField, object> fields,
            FieldValueColor mode,
            string fallback,
            string? displayText = null)
        {
            try
            {
                return FieldColorKeyConverter.Convert(security, field, fields, mode, displayText, false);
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// A DIY arbitrage market uses its contract name, or the code if there is no contract, and
        /// never reads the field map. Otherwise a non-blank quote name other than "--" wins, then
        /// the code database name, then the code. For example, a quote name of "--" with no
        /// database entry yields the code string.
        /// </summary>
        private static string ResolveName(Security security, Dictionary<QuoteField, object> fields)
        {
            if (security.Market.IsDiyArbitrageMarket())
            {
                return DiyArbitrageContractManager.TryGetDiyArbitrageContract(security)?.Name ?? security.Code.ToString();
            }

            if (fields.TryGetValue(QuoteFields.security_name, out var nameObj) && nameObj != null)
            {
                var nameText = nameObj.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(nameText) && nameText != "--")
                {
                    return nameText;
                }
            }

            var mappedName = CodeDBManager.GetSecurityName(security.Code.ToString(), security.Market);
            if (!string.IsNullOrWhiteSpace(mappedName))
            {
                return mappedName;
            }

            return security.Code.ToString();
        }

        /// <summary>
        /// Options first try the option display code. China futures and arbitrage markets then try
        /// the display code of their code model. Anything without a non-blank result shows the raw
        /// code.
        /// </summary>
        private static string ResolveDisplayCode(Security security)
        {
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
                var model = CodeDBManager.GetCodeModel(security.Code.ToString(), security.Market);
                if (!string.IsNullOrWhiteSpace(model?.DisplayCode))
                {
                    // A non-blank DisplayCode implies the model was found, which is what the
                    // null-forgiving operators rely on.
                    return model!.DisplayCode!;
                }

            }

            return security.Code.ToString();
        }

        /// <summary>
        /// Each flag comes from the market alone, except the main-contract tag. That tag also needs
        /// a home futures market and a positive answer from the main contract list. The market
        /// check comes first, so other markets never query that list.
        /// </summary>
        private static (bool IsDomestic, bool IsForeign, bool IsMainContract, bool IsIndexCommodity, bool IsArbitrage, bool IsDiyArbitrage) ResolveTags(Security security)
        {
            var shouldShowMainTag = security.Market.IsHomeFutures() &&
                                    MainContractClass.Getinstance().IsMainContract(security);

            return (
                IsDomesticFuturesHeaderMarket(security.Market),
                security.Market.IsForeignExchange(),
                shouldShowMainTag,
                security.Market == Markets.CommodityIndex,
                security.Market.IsArbitrageMarket(),
                security.Market.IsDiyArbitrageMarket());
        }

        /// <summary>
        /// The domestic tag covers domestic futures plus the listed option markets.
        /// </summary>
        private static bool IsDomesticFuturesHeaderMarket(Market market)
        {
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
        /// The order of checks matters. DIY arbitrage is tested first and returns empty text. The
        /// named exchange groups each map to one fixed label. Only after those do the remaining
        /// arbitrage markets return empty. Any other market uses its short prompt unless that is
        /// blank or the literal "指数", then its market name, then the market's own ToString.
        /// </summary>
        private static string ResolveMarketText(Security security)
        {
            if (security.Market.IsDiyArbitrageMarket())
            {
                return string.Empty;
            }

            if (security.Market == Markets.IndexFuture || security.Market == Markets.IndexOption)
            {
                return "中金所";
            }

            if (security.Market == Markets.ShangHaiFutures ||
                security.Market == Markets.SHOption ||
                security.Market == Markets.USAM)
            {
                return "上期所";
            }

            if (security.Market == Markets.UNAM)
            {
                return "上能源";
            }

            if (security.Market == Markets.DaLianFutures ||
                security.Market == Markets.DaLianAvgFutures ||
                security.Market == Markets.DLOption ||
                security.Market == Markets.DLSOption ||
                security.Market == Markets.UDFM)
            {
                return "大商所";
            }

            if (security.Market == Markets.ZhengZhouFutures ||
                security.Market == Markets.ZZOption ||
                security.Market == Markets.ZZSOption ||
                security.Market == Markets.UZFM)
            {
                return "郑商所";
            }

            if (security.Market == Markets.GuangZhouFutures ||
                security.Market == Markets.GZOption ||
                security.Market == Markets.UGAM)
            {
                return "广期所";
            }

            if (security.Market == Markets.CommodityIndex)
            {
                return "商品指数";
            }

            if (security.Market.IsArbitrageMarket())
            {
                return string.Empty;
            }

            var shortPrompt = MarketEx.Info(security.Market).ShortPrompt;
            if (!string.IsNullOrWhiteSpace(shortPrompt) && shortPrompt != "指数")
            {
                return shortPrompt;
            }

            var marketName = MarketEx.Info(security.Market).Name;
            if (!string.IsNullOrWhiteSpace(marketName))
            {
                return marketName;
            }

            return security.Market.ToString();
        }
    }
}
