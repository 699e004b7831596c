/*
 * Market metadata helpers built on the shared `DataModelConstants.MarketDictionary`. They look up
 * a market's info, inserting a default entry for an unlisted market. They search back from a
 * numeric `OldID` to a market and derive a parent `OldID` with bit masks. They also test markets
 * against fixed sets. The lookup by `OldID` is a linear scan, and parsing failures map to
 * `Market.BadMarket`.
 */
using GalvaRia.Model;
using System;
using System.Linq;

using Serilog;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class MarketEx
    {
        /// <summary>
        /// Example: `OldID` 17 gives "17"; an `OldID` of 0 falls back to the market's own string
        /// form.
        /// </summary>
        public static string GetOldIdOrNewMarket(Market market)
        {
            var info = GetMarketInfo(market);
            if (info.OldID != 0)
            {
                return info.OldID.ToString();
            }
            return market.ToString();
        }

        public static MarketInfo Info(this Market market)
        {
            return GetMarketInfo(market);
        }
        #region 转换为东财代码
        /// <summary>
        /// 获取市场信息，未登记的市场按默认信息补录
        /// </summary>
        /// <param name="market"></param>
        /// <returns></returns>
        private static MarketInfo GetMarketInfo(Market market)
        {
            // Unlisted markets get default info with 100 shares per unit, 3 decimal digits and
            // `OldID` 0. It is stored in the shared dictionary, so later lookups and scans see
            // that entry too.
            DataModelConstants.MarketDictionary.TryGetValue(market, out MarketInfo info);
            if (info == null)
            {
                info = new MarketInfo { Name = string.Empty, OldID = 0, ShortPrompt = string.Empty, ShareCountPerUnit = 100, DecimalDigits = 3 };
                DataModelConstants.MarketDictionary[market] = info;
            }

            return info;
        }
        /// <summary>
        /// 根据東财市场代码(old_id)返回市场
        /// </summary>
        /// <param name="old_id"></param>
        /// <returns></returns>
        public static Market ParseFromOldID(Int16 old_id)
        {
            try
            {
                // Returns the first entry in enumeration order whose `OldID` matches.
                var item = DataModelConstants.MarketDictionary.FirstOrDefault(kv => kv.Value.OldID == old_id);
                // With no match, `FirstOrDefault` yields a default pair whose `Key` is null, which
                // maps to `BadMarket`.
                return item.Key ?? global::GalvaRia.Model.Market.BadMarket;
            }
            catch
            {
                return global::GalvaRia.Model.Market.BadMarket;
            }
        }
        public static Market ParseFromOldID(string value)
        {
            try
            {
                // An empty string makes `value[0]` throw, and null throws too; both are caught and
                // give `BadMarket`.
                if (value[0] == '-')
                {
                    if (sbyte.TryParse(value, out var sb1))
                    {
                        // Negative text is read as an sbyte and reinterpreted as a byte: "-1"
                        // becomes 255 and "-128" becomes 128.
                        return ParseFromOldID((short)(byte)sb1);
                    }
                }
                else
                {
                    // Non-negative text must fit a byte: "300" fails and gives `BadMarket`.
                    if (byte.TryParse(value, out var b1))
                    {
                        return ParseFromOldID((short)b1);
                    }
                }
                return global::GalvaRia.Model.Market.BadMarket;
            }
            catch
            {
                return global::GalvaRia.Model.Market.BadMarket;
            }
        }
        /// <summary>
        /// `GetMarketInfo` inserts defaults, so an unlisted market has `OldID` 0 and yields parent
        /// 0.
        /// </summary>
        public static uint GetParentOldId(Market market)
        {
            var info = GetMarketInfo(market);
            if (info != null)
            {
                return GetParentOldID(info.OldID);
            }
            return 0;
        }
        public static uint GetParentOldID(Int16 old_id)
        {
            try
            {
                // If any bit from 8 to 23 is set, the low byte is cleared: 0x0123 gives 0x0100.
                // Otherwise bits 3 to 7 are kept: 29 gives 24.
                uint classMask = 0x00ffff00;
                if ((old_id & classMask) != 0)//15位
                {
                    return (uint)old_id & classMask;
                }
                else
                {
                    return (uint)old_id & 0xf8;//5位
                }
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Same mask rule as `GetParentOldID`, followed by a reverse lookup of the parent id; a
        /// parent with no entry gives `BadMarket`.
        /// </summary>
        public static Market GetParentMarket(Market market)
        {
            var info = GetMarketInfo(market);
            uint classMask = 0x00ffff00;
            if (info != null)
            {
                uint m = (uint)info.OldID;
                if ((m & classMask) != 0)//15位
                {
                    return ParseFromOldID((short)(m & classMask));
                }
                else
                {
                    return ParseFromOldID((short)(m & 0xf8));//5位
                }
            }
            return Model.Market.BadMarket;
        }
        public static Market ParseFromParentOldID(String marketId)
        {
            // Unlike `ParseFromOldID(string)`, null and blank input are rejected here before
            // indexing.
            if (string.IsNullOrWhiteSpace(marketId))
                return global::GalvaRia.Model.Market.BadMarket;

            if (marketId.IndexOf('-') == 0)
            {
                if (sbyte.TryParse(marketId, out var sb))
                {
                    // Uses the same sbyte-to-byte reinterpretation as `ParseFromOldID(string)`,
                    // then resolves the parent of that id.
                    return ParseFromParentOldID((short)(byte)sb);
                }
            }
            else
            {
                if (byte.TryParse(marketId, out var b))
                {
                    return ParseFromParentOldID((short)b);
                }
            }
            return global::GalvaRia.Model.Market.BadMarket;
        }

        /// <summary>
        /// 根据東财市场代码的父级 old_id 返回市场
        /// </summary>
        /// <param name="old_id"></param>
        /// <returns></returns>
        public static Market ParseFromParentOldID(Int16 old_id)
        {
            try
            {
                // Example: id 29 has parent 24, so this returns the market registered with `OldID`
                // 24, or `BadMarket`.
                return ParseFromOldID((Int16)GetParentOldID(old_id));
            }
            catch
            {
                return global::GalvaRia.Model.Market.BadMarket;
            }
        }
        #endregion

        #region 判断市场类型
        //新旧市场判断
        public static bool IsNewMarket(this Market market)
        {
            // Requires `OldID` 0, a market that is not bad, and a string form starting with "U" in
            // either case. Calling `Info()` adds a default entry for an unlisted market.
            return (market.Info().OldID == 0) && !market.IsBad && market.ToString().StartsWith("U", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        ///  均价期货
        /// </summary>
        /// <param name="market"></param>
        /// <returns></returns>
        public static bool IsAvgFutures(this Market market)
        {
            // Only `Markets.DaLianAvgFutures` qualifies.
            return market.IsOneOf(Markets.DaLianAvgFutures);
        }
        public static bool IsStockOption(this Market market)
        {
            return market.IsOneOf(Markets.SHANGFOption, Markets.SHENFOption);
        }
        public static bool IsStock(this Market market)
        {
            // True only for `Markets.ShanghaiFund` or `Markets.ShenzhenFund`.
            return market.IsOneOf(Markets.ShanghaiFund, Markets.ShenzhenFund);
        }
        #endregion
    }
}
