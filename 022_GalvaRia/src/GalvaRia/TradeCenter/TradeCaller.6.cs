/*
 * Exposes trade adapter operations as tasks: settlement info and confirmation, login, password
 * changes, trades, positions, re-login and transfer serials. Each method either checks
 * tradeAdapter and isStopped itself and returns code -1 with an account-exited message, or hands a
 * fallback delegate to a shared helper. Trade and position queries run on background threads
 * behind counters that turn away a new call once a counter reaches 2. Re-login resets a cache flag
 * first and clears isStopped only if it succeeds.
 */
#pragma warning disable CA1416
#pragma warning disable HAA0101
#pragma warning disable HAA0401
#pragma warning disable HAA0601

using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Model;
using GalvaRia.Interface.Trade;
using GalvaRia.TradeAdapter;
using GalvaRia.Logging;

namespace GalvaRia.TradeCenter
{
    public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, System.IDisposable
    {
        /// <summary>
        /// Returns the helper's task directly without awaiting it. The helper receives the business
        /// type, the query delegate, the argument and a delegate named for the account-exited
        /// result.
        /// </summary>
        public Task<ResultInfo<string>> AsyncCall_GetSettlementInfo(GetSettlementInfoArg pArg)
        {

            return RunAdapterWithArgAsync<GetSettlementInfoArg, ResultInfo<string>>(
                BusinessType.TradeGetSettlementInfo,
                DelegateCache.Default.QuerySettlementInfo,
                pArg,
                DelegateCache.Default.AccountExitedSettlementResult);
        }

        public async Task<ResultInfo<int>> AsyncCall_QrySettlementConfirm()
        {
            if (tradeAdapter == null || isStopped)
                return new ResultInfo<int>(-1, "账号已退出", 0);

            // A cached SettlementConfirmed answers without a query: true gives data 0 and false
            // gives data -1, both with code 0. When it is null, the code falls through to the real
            // query.
            if (SettlementConfirmed.HasValue)
                return new ResultInfo<int>(0, "OK", SettlementConfirmed == true ? 0 : -1);

            // Runs the blocking confirmation query on the thread pool.
            return await Task.Run(QuerySettlementConfirmCore).ConfigureAwait(false);
        }

        public async Task<ResultInfo<TradeLoginInfo>> AsyncCall_Login()
        {
            if (tradeAdapter == null || isStopped)
                return new ResultInfo<TradeLoginInfo>(-1, "账号已退出", null);

            // LongRunning hints to the scheduler to give the login its own thread instead of a
            // pool thread.
            return await Task.Factory.StartNew(GetLoginInfoCore, TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }

        public async Task<ResultInfo> AsyncCall_ModifyLogUserPwd(ModifyPasswordArg pArg)
        {
            return await RunAdapterWithArgAsync<ModifyPasswordArg, ResultInfo>(
                BusinessType.TradeModifyUserPassword,
                DelegateCache.Default.ModifyUserPassword2,
                pArg,
                DelegateCache.Default.AccountExitedUserPasswordResult).ConfigureAwait(false);
        }

        public async Task<ResultInfo> AsyncCall_ModifyFundPwd(ModifyPasswordArg pArg)
        {
            return await RunAdapterWithArgAsync<ModifyPasswordArg, ResultInfo>(
                BusinessType.TradeModifyFundPassword,
                DelegateCache.Default.ModifyFundPassword,
                pArg,
                DelegateCache.Default.AccountExitedFundPasswordResult).ConfigureAwait(false);
        }

        public Task<ResultInfo<List<TransactionInfo>>> AsyncCall_GetTrades() 
        {
            if (tradeAdapter == null || isStopped) 
                return Task.FromResult(new ResultInfo<List<TransactionInfo>>(-1, "账号已退出", null));

            // With the counter at 1, a call passes and raises it to 2, so the next call returns -1
            // instead of starting another query.
            if (connectRetryCount >= 2)
                return Task.FromResult(new ResultInfo<List<TransactionInfo>>(-1, "exist trade querying...", null));

            // Interlocked makes each increment atomic across concurrent callers.
            Interlocked.Increment(ref connectRetryCount);
            return Task.Run(QueryTradesCore);
        }

        /// <returns>-1- exist querying</returns>
        public Task<ResultInfo<List<PositionInfo>>> AsyncCall_GetPositons(bool checkConcurrency)
        {
            // When checkConcurrency is false, the guard is skipped, but the counter is still
            // incremented.
            if (checkConcurrency && retryIntervalSeconds >= 2)
                return Task.FromResult(new ResultInfo<List<PositionInfo>>(-1, "exist position querying...", null));

            Interlocked.Increment(ref retryIntervalSeconds);

            return Task.Factory.StartNew(QueryPositionsCore,
                TaskCreationOptions.LongRunning
            );
        }

        public async Task<ResultInfo> AsyncCall_ReLogin() 
        {
            // Keeps a local copy so the null check and the switch both see the same adapter
            // instance.
            ITradeAdapter? ta0 = tradeAdapter;
            if (ta0 == null || isStopped)
                return new ResultInfo(-1, "账号已退出");

            switch (ta0)
            {
                // Only an adapter that also implements ITradeCache gets IsInitContractInfos reset
                // before it is re-initialised.
                case ITradeCache tradeCache:
                    tradeCache.IsInitContractInfos = false;
                    break;
            }

            ResultInfo result_0 = await RunAdapterAsync<ResultInfo>(
                BusinessType.TradeReLogin,
                DelegateCache.Default.InitAdapter,
                DelegateCache.Default.AccountExitedResult).ConfigureAwait(false);
            // On error isStopped keeps its current value, so calls that check it still return the
            // account-exited result.
            if (!result_0.IsError)
                isStopped = false;

            return result_0;
        }

        public Task<ResultInfo<List<TransferSerial>>> AsyncCall_GetTransferSerial(GetTransferSerialArg pArg)
        {
            // Uses the same helper pattern as the settlement info query, with the transfer serial
            // delegate and its own fallback.
            return RunAdapterWithArgAsync<GetTransferSerialArg, ResultInfo<List<TransferSerial>>>(
                BusinessType.TradeGetTransferSerial,
                DelegateCache.Default.QueryTransferSerial,
                pArg,
                DelegateCache.Default.AccountExitedTransferSerialResult);
        }
    }
}
