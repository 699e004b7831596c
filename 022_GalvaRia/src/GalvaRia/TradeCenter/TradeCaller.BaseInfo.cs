/*
 * Account-level trade queries (positions, monitoring-centre account, bank-futures contracts,
 * commissions, margins, option costs and customized rates) are each answered by calling the
 * current trade adapter through a shared query helper. Commission, margin, option-cost and
 * customized-rate queries first try an in-memory cache and return from it without reaching the
 * adapter. Live queries check tradeAdapter and isStopped, a per-query breaker, and Interlocked
 * counters that cap concurrency. Each counter is raised just before the live call and lowered in a
 * finally block, so a failing query still releases its slot.
 */
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.TradeAdapter;

namespace GalvaRia.TradeCenter;

public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
{
    /// <summary>
    /// 获取持仓信息
    /// </summary>
    public async Task<ResultInfo<List<PositionInfo>>> GetPosition(bool isQueryContinuity = false)
    {
        // Adding zero is an atomic read of the counter. Only continuity queries are limited: with
        // two position queries already running, a continuity call returns -1, while a plain call
        // always proceeds.
        if (isQueryContinuity && Interlocked.Add(ref lastErrorCode, 0) >= 2)
        {
            return new ResultInfo<List<PositionInfo>>(-1, "exist combineposition querying...");
        }

        // The counter stays raised while the query runs and is lowered again when it ends.
        Interlocked.Increment(ref lastErrorCode);

        try
        {
            // StartNew with LongRunning gives the helper its own thread, which blocks on the
            // helper's task. The awaited outer task then yields that result.
            return await Task.Factory.StartNew(() => QueryHelperWithBusiness(
                        BusinessType.QryCCZHSJ, adapter => adapter.GetPosition())
                    .ConfigureAwait(false).GetAwaiter().GetResult(),
                TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref lastErrorCode);
        }
    }

    /// <summary>
    /// 获取监控中心交易账户
    /// </summary>
    public async Task<ResultInfo<CFMMCTradingAccount>> GetTradingCode()
        => await QueryHelperWithBusiness(BusinessType.QryAdmin, adapter => adapter.GetTradingCode())
            .ConfigureAwait(false);

    /// <summary>
    /// 获取银期合约信息
    /// </summary>
    public async Task<ResultInfo<List<ContractBank>>> GetContractBank()
        => await QueryHelperWithBusiness(BusinessType.QryYHDJGX, adapter => adapter.GetContractBank())
            .ConfigureAwait(false);

    /// <summary>
    /// 查询期货手续费
    /// </summary>
    public async Task<ResultInfo<List<ContractCommision>>> GetContractCommision(GetContractCommisionArg arg)
    {
        // A stopped or adapter-less account is reported as logged out before any cache is read.
        if (tradeAdapter is null || isStopped)
        {
            return new ResultInfo<List<ContractCommision>>(-1, "账号已退出");
        }

        // A named symbol is served from the cache when present. A symbol that is not cached falls
        // through to a live query.
        if (!string.IsNullOrWhiteSpace(arg.Symbol) && contractCommissionCache.TryGetValue(arg.Symbol, out var cache))
        {
            return new ResultInfo<List<ContractCommision>> { Data = new List<ContractCommision> { cache } };
        }

        // An empty symbol returns every cached commission, as long as anything has been cached.
        if (string.IsNullOrWhiteSpace(arg.Symbol) && contractCommissionCache.Count > 0)
        {
            return new ResultInfo<List<ContractCommision>> { Data = contractCommissionCache.Values.ToList() };
        }

        // The breaker is checked only after both cache paths, so cached answers are still returned
        // while it blocks live calls.
        if (! contractCommissionBreaker.IsAllowExecute)
        {
            LogHelper.Trade.LogError("GetContractCommision is Fused");
            return new ResultInfo<List<ContractCommision>>(-1, "查询期货手续费方法异常");
        }

        return await Task.Run(() =>
                QueryHelperWithBusinessType(BusinessType.QryHYSXF, adapter => adapter.GetContractCommision(arg)))
            .ConfigureAwait(false);
    }

    /// <summary>
    /// 获取合约列表
    /// </summary>
    public async Task<ResultInfo<List<ContractInfo>>> GetContractList(GetContractArg arg)
        => await QueryHelperWithBusiness(BusinessType.QryHYXY,
            adapter => adapter.GetContractList(arg)).ConfigureAwait(false);

    /// <summary>
    /// 合约保证金查询
    /// </summary>
    public async Task<ResultInfo<List<ContractMargin>>> GetContractMargin(GetContractMarginArg arg)
    {
        if (tradeAdapter is null || isStopped)
        {
            return new ResultInfo<List<ContractMargin>>(-1, "账号已退出");
        }

        // The key is the symbol followed by the hedge flag's text, so the same symbol with
        // different hedge flags is cached separately.
        var cacheKey = $"{arg.Symbol}{arg.HedgeFlag}";
        if (!string.IsNullOrWhiteSpace(cacheKey) && contractMarginCache.TryGetValue(cacheKey, out var cache))
        {
            return new ResultInfo<List<ContractMargin>> { Data = new List<ContractMargin> { cache } };
        }

        // The all-entries shortcut tests the symbol alone, not the combined key.
        if (string.IsNullOrWhiteSpace(arg.Symbol) && contractMarginCache.Count > 0)
        {
            return new ResultInfo<List<ContractMargin>> { Data = contractMarginCache.Values.ToList() };
        }
        
        // Live margin queries stop once orderSequence reaches 10. Each live query lowers it again
        // when it ends.
        if (Interlocked.Add(ref orderSequence, 0) >= 10)
        {
            // The cap is checked before the breaker. When ten queries are running, callers get
            // this message even if the breaker would also refuse.
            return new ResultInfo<List<ContractMargin>>(-1, "exist order querying...");
        }

        if (! contractMarginBreaker.IsAllowExecute)
        {
            LogHelper.Trade.LogError("GetContractMargin is Fused");
            return new ResultInfo<List<ContractMargin>>(-1, "获取保证金方法异常");
        }

        Interlocked.Increment(ref orderSequence);
        try
        {
            return await Task.Run(() =>
                    QueryHelperWithBusinessType(BusinessType.QryCCBZJ, adapter => adapter.GetContractMargin(arg)))
                .ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref orderSequence);
        }
    }

    /// <summary>
    /// 查询期权交易成本
    /// </summary>
    public async Task<ResultInfo<List<OptionTradeCost>>> GetOptionTradeCost(GetOptionTradeCostArg arg)
    {
        if (tradeAdapter is null || isStopped)
        {
            return new ResultInfo<List<OptionTradeCost>>(-1, "账号已退出");
        }

        var cacheKey = $"{arg.Symbol}{arg.HedgeFlag}";
        if (!string.IsNullOrWhiteSpace(cacheKey) && optionTradeCostCache.TryGetValue(cacheKey, out var cache))
        {
            return new ResultInfo<List<OptionTradeCost>> { Data = new List<OptionTradeCost> { cache } };
        }

        if (string.IsNullOrWhiteSpace(cacheKey) && optionTradeCostCache.Count > 0)
        {
            return new ResultInfo<List<OptionTradeCost>> { Data = optionTradeCostCache.Values.ToList() };
        }

        // Unlike the margin query, the breaker is checked before the concurrency cap here.
        if (!optionTradeCostBreaker.IsAllowExecute)
        {
            LogHelper.Trade.LogError("GetOptionMargin is Fused");
            return new ResultInfo<List<OptionTradeCost>>(-1, "获取期权保证金方法异常");
        }

        // queryRetryCount caps running live option-cost queries at 10. Each query lowers it when it ends.
        if (Interlocked.Add(ref queryRetryCount, 0) >= 10)
        {
            return new ResultInfo<List<OptionTradeCost>>(-1, "exist order querying...");
        }

        // The adapter type is checked after the cap but before the increment, so an adapter
        // without option support never raises queryRetryCount. isStopped is read again here
        // because it may have changed since the first check.
        if (tradeAdapter is not IOptTradeAdapter optTradeAdapter || isStopped)
        {
            return new ResultInfo<List<OptionTradeCost>>(-1, "不支持期权保证金查询");
        }
        
        Interlocked.Increment(ref queryRetryCount);
        try
        {
            // The option adapter is called directly instead of through the shared query helper.
            return await Task.Run(() => optTradeAdapter.GetOptionTradeCost(arg)).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Decrement(ref queryRetryCount);
        }
    }

    /// <summary>
    /// Queries customized deposit ratios. Requests without a symbol share one cache entry under a
    /// fixed key, and requests with a symbol always go to the adapter. There is no tradeAdapter or
    /// isStopped check here.
    /// </summary>
    public async Task<ResultInfo<List<QueryCustomizedRateRsp>>> GetCustomizedRate(GetCustomizedRateArg arg)
    {
        const string symbol = "contractDepositRatio";
        if (string.IsNullOrWhiteSpace(arg.Symbol) && _customizedRateCache.TryGetValue(symbol, out var cache))
        {
            return new ResultInfo<List<QueryCustomizedRateRsp>> { Data = cache.Data };
        }

        return await QueryHelperWithBusiness(BusinessType.QryCCBZJBL,
            adapter => adapter.GetCustomizedRate(arg),
            result =>
            {
                if (string.IsNullOrWhiteSpace(arg.Symbol) && result is { Successed: true } && result.Data is not null)
                {
                    // Only successful symbol-less results with data are cached, and each one
                    // replaces the previous entry. Failed results therefore never overwrite a good
                    // cached value.
                    _customizedRateCache.AddOrUpdate(symbol, _ => result, (_, _) => result);
                }
            }).ConfigureAwait(false);
    }
}
