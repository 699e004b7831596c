/*
 * Extension predicates that sort a Block into a category by testing it against fixed members of
 * Blocks, plus a Market lookup through Blocks.BolcktoMarketDic. Each predicate is a plain chain of
 * == tests or an id range check and keeps no state. The sets they accept change only when these
 * chains or the Blocks fields change.
 */
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData
{
    public static class BlockExtension
    {
        /// <summary>
        /// Every block accepted here has an entry in Blocks.BolcktoMarketDic, so TryGetBlockMarket
        /// finds a market for each of them. The dictionary also holds HongKongFuturesInterestRate,
        /// HongKongFuturesOtherMarket and ShanghaiEngery, which this test rejects.
        /// </summary>
        public static bool isMarketBlock(this Block block)
        {
            return block == Blocks.shang_futures
                || block == Blocks.da_shang_futures
                || block == Blocks.da_shang_avg_futures
                || block == Blocks.guang_futures
                || block == Blocks.zheng_shang_futures

                || block == Blocks.HongKongFutures
                || block == Blocks.HongKongFuturesIndex
                || block == Blocks.HongKongFuturesStock
                || block == Blocks.ZSTL
                || block == Blocks.DSTL
                || block == Blocks.GQTL
                || block == Blocks.SHTL
                || block == Blocks.SNETL
                || block == Blocks.basic_foregin_exchange
                || block == Blocks.cross_foregin_exchange
                || block == Blocks.reverse_foregin_exchange
                || block == Blocks.VIX
                || block == Blocks.da_shang_avg_futures
                ;
        }

        /// <summary>
        /// 是否是夜盘板块
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        public static bool isNightBlock(this Block block) 
        {
            // The three blocks accepted here are exactly the keys of Blocks.NightBlockDic, which
            // maps them to shang_futures, da_shang_futures and zheng_shang_futures in turn.
            return block == Blocks.shang_night
                || block == Blocks.da_shang_night
                || block == Blocks.zheng_shang_night;
        }

        public static bool isForeignBlock(this Block block)
        {
            return block == Blocks.NewYork_Nymex
                   || block == Blocks.NewYork_Comex
                   || block == Blocks.Singapore_Sgx
                   || block == Blocks.Malaysia_Bmd
                   || block == Blocks.Chicago_Cbot
                   || block == Blocks.London_Ice
                   || block == Blocks.NewYork_Ice
                   || block == Blocks.Chicago_CME;
        }

        /// <summary>
        /// 是否是跨市场板块
        /// </summary>
        /// <param name="block"></param>
        /// <returns></returns>
        public static bool IsMultiMarketsBlock(this Block block)
        {
            return block == Blocks.OptionRank;
        }

        public static bool IsLocalSecuritiesBlock(this Block block)
        {
            return block == Blocks.local_securities || block == Blocks.OptionWatchAssist;
        }

        /// <summary>
        /// A block with no dictionary entry yields null, because TryGetValue sets the out value to
        /// its default on a miss. A null block makes TryGetValue throw ArgumentNullException rather
        /// than return null.
        /// </summary>
        public static Market TryGetBlockMarket(this Block block)
        {
            Market market = null;
            Blocks.BolcktoMarketDic.TryGetValue(block, out market);
            return market;
        }

        public static bool isBlockStockId(this Block block)
        {
            // Both ranges are inclusive: 35 and 42 give true, 43 gives false, and 232 through 333
            // give true. Together they cover every id in Blocks.SystemBlockList (35–42 and
            // 232–264).
            return (block.id >= 35 && block.id <= 42) || (block.id >= 232 && block.id <= 333);
        }
    }
}
