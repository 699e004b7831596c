/*
 * Decides whether a security should show the night-session badge at a given time.
 * IsNightSessionAsync first requires a China futures market or a non-stock option whose variety is
 * flagged for night trading. It then asks TradeDayAndTimeManager for the schedule, the trade day
 * that contains now, and that day's night window, and tests now against the window. Any failed
 * step, or any exception, yields false, so the badge is hidden and the caller never sees an error.
 */
namespace GalvaRia.Workspace.MiniAssist
{
    using GalvaRia.Business.TradeDayAndTimeManager;
    using GalvaRia.Logging;
    using GalvaRia.Model;
    using GalvaRia.ServiceBase.Instruments;
    using GalvaRia.ServiceBase.MarketData;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// 迷你行情助手夜盘标签判定策略。
    ///
    /// 交易日判断复用客户端 TradeDayManager；本策略只在当前合约支持夜盘
    /// 且当天交易日配置了夜间交易时间段时显示短时夜盘标签。
    /// </summary>
    public static class MiniAssistNightSessionPolicy
    {
        public static async Task<bool> IsNightSessionAsync(Security security, DateTime now)
        {
            try
            {
                // The cheap market and variety checks run before any trade-day lookups.
                if (await HasNightTradingAsync(security).ConfigureAwait(false) is false)
                {
                    return false;
                }

                var tradeDayManager = TradeDayAndTimeManager.GetInstance();
                // A null schedule means the security has no known trading times, so there is no
                // badge.
                var tradeDayTime = await tradeDayManager.GetTradeDayTime(security, now).ConfigureAwait(false);
                if (tradeDayTime is null)
                {
                    return false;
                }

                var (isPlaceTrade, tradeDay) = tradeDayManager.GetTradeDayByMinuteTime(
                    tradeDayTime,
                    security,
                    now,
                    Periods.trend,
                    CompareType.Equal);
                // The lookup must confirm a trading match and return a non-blank trade day;
                // otherwise the night window cannot be resolved.
                if (isPlaceTrade is false ||
                    string.IsNullOrWhiteSpace(tradeDay))
                {
                    return false;
                }

                // The conversion argument returned for this trade day is passed into the
                // trade-time lookup below.
                var convertArg = tradeDayManager.GetBeijingTimeConvertArg(tradeDayTime, tradeDay, security);
                var nightStartTime = default(DateTime);
                var nightEndTime = default(DateTime);
                var otherTime = default(DateTime);
                if (TradeDayAndTimeManager.TryGetTradeTimesByTradeDay(
                        tradeDayTime,
                        tradeDay,
                        convertArg,
                        out nightStartTime,
                        out nightEndTime,
                        out otherTime) is false)
                {
                    return false;
                }

                // Equal start and end times mean that trade day has no night session.
                var hasNightTrade = nightStartTime != nightEndTime;
                return IsInNightSession(now, nightStartTime, nightEndTime, hasNightTrade);
            }
            catch (Exception ex)
            {
                // Failures are logged together with the security and reported as "not night
                // session".
                LogHelper.Quote.LogError($"[MiniAssist] 判断夜盘标签失败: security={security}, ex={ex}");
                return false;
            }
        }

        public static bool IsInNightSession(
            DateTime now,
            DateTime nightStartTime,
            DateTime nightEndTime,
            bool hasNightTrade)
        {
            // A default DateTime for either bound means that time was never filled, which is
            // treated as no night session.
            if (hasNightTrade is false ||
                nightStartTime == default ||
                nightEndTime == default)
            {
                return false;
            }

            // Both bounds are inclusive; for a window from 21:00 to 23:00, 23:00 returns true and
            // 23:00:01 returns false.
            return now >= nightStartTime && now <= nightEndTime;
        }

        /// <summary>
        /// 夜盘品种判定只按国内商品期货和商品期权处理。
        /// 使用现有 MarketTypeExtension.IsOnlyChinaFutures / MarketTypeExtension.IsOption 与 MarketEx 分类能力，
        /// 不再解析展示名，也不牵动美股或外盘时间模型。
        /// </summary>
        public static bool IsSupportedDomesticDerivativeMarket(Market market)
            => market.IsOnlyChinaFutures() || (market.IsOption() && MarketEx.IsStockOption(market) is false);

        /// <summary>
        /// 将证券品种统一解析到品种信息中的合约夜盘交易信息。
        /// 使用 Code_F.GetVarietyCode 归一品种代码。
        /// </summary>
        public static string ResolveNightTradingVarietyCode(Security security)
        {
            if (Security.IsNullOrBad(security))
            {
                return string.Empty;
            }

            // The raw code and market are normalized into a variety code, the key used in
            // VarietyInfos.
            var code = new Code_F(security.Code.ToString(), security.Market);
            return code.GetVarietyCode();
        }

        private static async Task<bool> HasNightTradingAsync(Security security)
        {
            // Invalid securities, stock options and markets outside the supported set are rejected
            // before variety data is loaded.
            if (Security.IsNullOrBad(security) ||
                IsSupportedDomesticDerivativeMarket(security.Market) is false)
            {
                return false;
            }

            // Variety data must load before lookup; if loading fails, the answer is false.
            var initialized = await VarietyManager.InitVariety().ConfigureAwait(false);
            if (initialized is false)
            {
                return false;
            }

            var varietyCode = ResolveNightTradingVarietyCode(security);
            // A variety code missing from VarietyInfos also yields false.
            return VarietyManager.VarietyInfos.TryGetValue(
                       varietyCode,
                       out var varietyInfo) &&
                   varietyInfo.IsNightTrading;
        }
    }
}
