/*
 * Serves a fixed list of quote blocks, and fetches one sorted page of security codes from a block
 * through the quote core. The constructor builds the block list once, from the predefined block
 * definitions plus the index stock list, after filtering and de-duplicating them. Later calls
 * return that same list. SortAsync asks the core for a sorted slice and validates every row's full
 * code. It attaches a total count only when that count is consistent with the page. A bad response
 * or a bad row throws InvalidOperationException instead of returning partial data.
 */
using Avalonia.Threading;
using GalvaRia.Business.Managers;
using GalvaRia.Business.SecurityGrid.Definitions;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.Model.Events.Grid;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.Events;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.FenvoTix.Desktop.AI.Dsh
{
    internal sealed class DshQuoteBlockSource : IDshBlockSource
    {
        /// <summary>
        /// Checked against null by IsAvailable and SortAsync, because the host factory passes the
        /// core with a null-forgiving operator, so a null can arrive here.
        /// </summary>
        private IQuoteDataCore? _quotes;
        /// <summary>
        /// Evaluated again on every IsAvailable read, so availability follows the current online
        /// state rather than the state at construction.
        /// </summary>
        private Func<bool> _online;
        /// <summary>
        /// Id given to the extra Hong Kong industry index block that CreateBlocks adds next to the
        /// predefined blocks.
        /// </summary>
        internal const int HongKongIndustryBlock = 52297;
        private readonly IReadOnlyList<DshBlock> _blocks;
        public DshQuoteBlockSource(IQuoteDataCore quotes, Func<bool> online)
        {
            _quotes = quotes;
            _online = online;
            // Built once here; GetBlocksAsync returns this same read-only list on every call.
            _blocks = CreateBlocks();
        }
        /// <summary>
        /// Needs a core, at least one block left after filtering, and the online predicate
        /// reporting true at the moment of the read.
        /// </summary>
        public bool IsAvailable => _quotes != null && _blocks.Count > 0 && _online();

        public Task<IReadOnlyList<DshBlock>> GetBlocksAsync(CancellationToken token)
        {
            // Only cancellation is checked; no quote request is made, so this answers even when
            // the source is not available.
            token.ThrowIfCancellationRequested();
            return Task.FromResult<IReadOnlyList<DshBlock>>(_blocks);
        }

        /// <summary>
        /// field is converted to QuoteField through an unchecked cast to uint, and order is cast to
        /// SortOrder exactly as given.
        /// </summary>
        public async Task<DshSortedBlockPage> SortAsync(
            int block, int field, int order, int offset, int count, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (_quotes == null) throw new InvalidOperationException();
            // WaitAsync lets the token end the wait even though the core request takes no token;
            // ConfigureAwait(false) keeps the rest of the method off the caller's context.
            var response = await _quotes.RequestSortedBlockContentV2(
                block, offset, count, new QuoteField((uint)field), (SortOrder)order)
                .WaitAsync(token).ConfigureAwait(false);
            // Bad and timed-out responses count as failures, not as empty pages.
            if (response == null || response.IsBad || response.IsTimeOutResponse)
                throw new InvalidOperationException();
            var rows = response.GetRows();
            // A page with more rows than requested is rejected; fewer rows, including none, are
            // accepted.
            if (rows == null || rows.Count > count) throw new InvalidOperationException();
            var securities = new List<string>(rows.Count);
            foreach (var row in rows)
            {
                token.ThrowIfCancellationRequested();
                // Every row must carry full_code as a string value, otherwise the whole page
                // fails.
                if (row == null || !row.TryGetValue(QuoteFields.full_code, out var value)
                    || value.Kind != FieldValueKind.String)
                    throw new InvalidOperationException();
                var code = value.ValueAsString();
                // The code must be 5 to 68 characters long, contain no whitespace or control
                // characters, and build a Security that is not null or bad; for example, a
                // 4-character code throws.
                if (string.IsNullOrWhiteSpace(code) || code.Length < 5 || code.Length > 68
                    || code.Any(character => char.IsWhiteSpace(character) || char.IsControl(character))
                    || Security.IsNullOrBad(new Security(code)))
                    throw new InvalidOperationException();
                securities.Add(code);
            }
            // The total is kept only if it reaches at least the end of this page. With offset 40
            // and 20 rows, a total of 55 becomes null, while 60 or more is kept. The sum is
            // widened to long so that offset plus row count cannot overflow.
            int? total = response.GetExtraFields().TryGetValue(
                QuoteFields.total_count, out var totalValue)
                && totalValue.ValueAsInt32() >= (long)offset + rows.Count
                ? totalValue.ValueAsInt32()
                : null;
                return new DshSortedBlockPage(securities, total);
        }

        private static IReadOnlyList<DshBlock> CreateBlocks()
        {
            // The order of this array, followed by the index stock list, sets the order of the
            // returned blocks after filtering.
            var blocks = new[]
            {
                Blocks.sh_sz_a, Blocks.sh_sz_b, Blocks.sh_a, Blocks.sz_a, Blocks.sh_b,
                Blocks.sz_b, Blocks.sh_t, Blocks.sz_t, Blocks.sh_sz_index,
                Blocks.sh_index, Blocks.sz_index, Blocks.hk_index, Blocks.sz_hk,
                Blocks.cdr_sh, Blocks.cdr_sz, Blocks.cdr_sh_ld, Blocks.cdr_all,
                Blocks.shxl_index, Blocks.szxl_index, Blocks.zzxl_index, Blocks.sjsbd,
                Blocks.cyb, Blocks.zxb, Blocks.jalsavan_hs_bk, Blocks.jalsavan_hszs_bk,
                Blocks.hy_index_bk, Blocks.gn_index_bk, Blocks.dp_fx_bk,
                Blocks.dy_index_bk, Blocks.hk_hcg, Blocks.hk_gqhg, Blocks.hk_hzcfg,
                new Block(HongKongIndustryBlock, "Common.HkIndustryIndex", "港股行业指数"),
                Blocks.hk_main, Blocks.hk_cyb, Blocks.hk_AllIndex, Blocks.hK_XHIndex,
                Blocks.hK_NDIndex, Blocks.hk_CrossIndex, Blocks.sh_through, Blocks.hk_nxz,
                Blocks.hk_rgz, Blocks.important_index,
                Blocks.sh_sz_close_fund, Blocks.sh_close_fund, Blocks.sz_close_fund,
                Blocks.lofs_fund, Blocks.t_zero_fund, Blocks.etf_fund, Blocks.LGTETF,
                Blocks.LGTXTJJ, Blocks.classification_fund, Blocks.shanghai_gold_exchange,
                Blocks.london_gold_exchange, Blocks.reits_hs, Blocks.reits_h,
                Blocks.reits_s, Blocks.index_futures, Blocks.country_futures,
                Blocks.shang_night, Blocks.da_shang_night, Blocks.zheng_shang_night,
                Blocks.FuturesSummaryRank, Blocks.security_otc_fund, Blocks.bond_otc_fund,
                Blocks.currency_otc_fund, Blocks.shang_futures_main,
                Blocks.da_shang_futures_main, Blocks.zheng_shang_futures_main,
                Blocks.foreign_futures, Blocks.ShanghaiEngery, Blocks.jinrong_futures,
                Blocks.GolbalExrate, Blocks.GolbalUsa, Blocks.GolbalAsia,
                Blocks.GolbalEurope, Blocks.GolbalShangping, Blocks.GolbalBigChina,
                Blocks.index_stock, Blocks.UsaBPCFG, Blocks.UsaDZCFG, Blocks.UsaNZCFG,
                Blocks.all_uk_stock, Blocks.england_GDR, Blocks.cn_GDR, Blocks.already_GDR,
                Blocks.xiaogongmu_bonds, Blocks.ChuangXin_three, Blocks.JiChu_three,
                Blocks.ListedCompany, Blocks.XieYiZhuangRang_three, Blocks.YouXianGu_three,
                Blocks.NewYork_Nymex, Blocks.NewYork_Comex, Blocks.Chicago_Cbot,
                Blocks.Chicago_CME, Blocks.London_Ice, Blocks.NewYork_Ice,
                Blocks.Singapore_Sgx, Blocks.HongKongFutures, Blocks.HongKongFuturesIndex,
                Blocks.HongKongFuturesStock, Blocks.HongKongFuturesInterestRate,
                Blocks.HongKongFuturesOtherMarket, Blocks.HongKongCommodity,
                Blocks.HongKongExchange, Blocks.Malaysia_Bmd, Blocks.London_Lme, Blocks.KCB,
                Blocks.cn_KCB, Blocks.KCB_CDR, Blocks.Fund_Limit, Blocks.TasSecurities
            };
            // Drops blocks with a non-positive id, market blocks, night blocks, stock-id blocks
            // and the foreign futures block. For each repeated id and name pair it keeps the first
            // occurrence, then maps the rest to DshBlock.
            return Array.AsReadOnly(blocks.Concat(Blocks.index_stocks_list)
                .Where(block => block.id > 0 && !block.isMarketBlock()
                    && !block.isNightBlock() && !block.isBlockStockId()
                    && block != Blocks.foreign_futures)
                .DistinctBy(block => (block.id, block.name))
                .Select(block => new DshBlock(block.id, block.name)).ToArray());
        }
    }
}
