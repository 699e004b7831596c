/*
 * Runs account queries (customized rates, exercise orders, quote requests, investor info, notices,
 * orders, position details and position summaries) against the current trade adapter and returns
 * each as a ResultInfo. Six of the nine methods first return a -1 "account exited" result when
 * there is no adapter or the caller is stopped. The blocking query then runs on the thread pool or
 * on a long-running task. Order and position-detail queries share the counters sessionSequence and
 * heartbeatCount, which can refuse a new request. Successful position results get null data
 * replaced and a product class set on each item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Message;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.TradeAccount;
using GalvaRia.ServiceBase.TradeAccount.Attr;
using GalvaRia.TradeAdapter;
using GalvaRia.Util.Algorithm;
using GalvaRia.Util.Extension.Model;
using GalvaRia.Util.Timestamp;

namespace GalvaRia.TradeCenter
{
    public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
    {
        public async Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(GetCustomizedRateArg arg)
        {
            // Passes the business type, the worker GetCustomizedRate2, the argument and
            // AccountExitedCustomizedRateResult to the shared runner.
            return await RunAdapterWithArgAsync<GetCustomizedRateArg, ResultInfo<List<QueryCustomizedRateRsp>>>(
                BusinessType.GetCustomizedRate, GetCustomizedRate2, arg, AccountExitedCustomizedRateResult).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<ExecOrderInfo>>> GetExecOrders()
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<List<ExecOrderInfo>>(-1, "账号已退出", null);
            }
            // The "as" cast yields null instead of throwing when the adapter lacks option support,
            // and the next check turns that into a -1 "not supported" result.
            IOptTradeAdapter optAdapter = tradeAdapter as IOptTradeAdapter;
            if (optAdapter == null)
            {
                return new ResultInfo<List<ExecOrderInfo>>(-1, "暂不支持期权交易", null);
            }
            // Task.Run keeps the blocking query off the caller's thread, and the lambda uses the
            // adapter that was checked above.
            return await Task.Run(() => QueryExecOrderCore(optAdapter)).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<ForQuoteInfo>>> GetForQuotes()
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<List<ForQuoteInfo>>(-1, "账号已退出", null);
            }
            IOptTradeAdapter optAdapter = tradeAdapter as IOptTradeAdapter;
            if (optAdapter == null)
            {
                return new ResultInfo<List<ForQuoteInfo>>(-1, "暂不支持期权交易", null);
            }
            return await Task.Run(() => QueryForQuoteCore(optAdapter)).ConfigureAwait(false);
        }

        public async Task<ResultInfo<InvestorInfo>> GetInvestorInfo()
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<InvestorInfo>(-1, "账号已退出", null);
            }
            // LongRunning asks the scheduler for a dedicated thread because the query blocks.
            return await Task.Factory.StartNew<ResultInfo<InvestorInfo>>(QueryInvestorInfoCore, TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<string>>> GetNoticeInfo()
        {
            return await RunAdapterAsync<ResultInfo<List<string>>>(
                BusinessType.QueryNoticeInfo, QueryNoticeInfo, AccountExitedNoticeResult).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<OrderInfo>>> GetOrders()
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<List<OrderInfo>>(-1, "账号已退出", null);
            }
            // Refuses a new order query once sessionSequence has reached 2. The counter is
            // incremented only after this check passes, just before the query starts.
            if (sessionSequence >= 2)
            {
                return new ResultInfo<List<OrderInfo>>(-1, "exist order querying...", null);
            }
            Interlocked.Increment(ref sessionSequence);
            return await Task.Factory.StartNew<ResultInfo<List<OrderInfo>>>(QueryOrderCore, TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<PositionDetail>>> QueryPositionDetail(bool includeHistory)
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<List<PositionDetail>>(-1, "账号已退出", null);
            }
            // includeHistory is passed as the filtered argument with limitQuery false, so the
            // heartbeatCount gate does not apply here.
            ResultInfo<List<PositionDetail>> result = await GetPositionDetail(includeHistory, false);
            if (!result.IsError)
            {
                // Keeps only details with positive volume. For example, with volumes 5, 0 and -1,
                // one detail remains. Null data becomes an empty list, so the ForEach below cannot
                // throw.
                result.Data = result.Data?.FindAll(HasPositiveVolume)?.ToList() ?? new List<PositionDetail>();
                result.Data.ForEach(SetPositionDetailProductClass);
            }
            return result;
        }

        public async Task<ResultInfo<List<PositionDetail>>> GetPositionDetail(bool filtered, bool limitQuery)
        {
            // The gate applies only when limitQuery is true, but heartbeatCount is incremented on
            // every call. This method has no adapter or stop check of its own.
            if (limitQuery && heartbeatCount >= 2)
            {
                return new ResultInfo<List<PositionDetail>>(-1, "exist position querying...", null);
            }
            Interlocked.Increment(ref heartbeatCount);
            return await Task.Factory.StartNew(() => QueryPositionDetailCore(filtered), TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }

        public async Task<ResultInfo<List<PositionInfo>>> QueryPositionInfo(bool cached, bool kind)
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<List<PositionInfo>>(-1, "账号已退出", null);
            }
            ResultInfo<List<PositionInfo>> result;
            // When cached is false the query goes to GetPositionInfo, otherwise to
            // RequestPositionInfo. kind is forwarded either way.
            if (!cached)
            {
                result = await GetPositionInfo(kind);
            }
            else
            {
                result = await RequestPositionInfo(kind);
            }
            if (!result.IsError)
            {
                // Error results are returned untouched, while successful null data becomes an
                // empty list before product classes are set.
                result.Data = result.Data ?? new List<PositionInfo>();
                result.Data.ForEach(SetPositionProductClass);
            }
            return result;
        }
    }
}
