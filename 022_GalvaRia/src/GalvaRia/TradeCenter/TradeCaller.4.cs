/*
 * Asynchronous wrappers run one account's trade-adapter operations: cancelling option execution
 * orders and ordinary orders, managing SM certificates, and querying assets and bank balance. Each
 * method first returns a -1 ResultInfo when no adapter is present. Optional features are found by
 * casting the adapter to a capability interface such as IOptTradeAdapter or ICertTradeAdapter. The
 * blocking adapter call then runs on a task, with ConfigureAwait(false) so the continuation does
 * not return to the caller's context. Some calls go through RunWithCaptureArg or
 * RunAdapterWithArgAsync, tagged with a BusinessType.
 */
using GalvaRia.Configuration;
using GalvaRia.Data;
using GalvaRia.Interface;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Protocol;
using GalvaRia.Service;
using GalvaRia.TradeAdapter;
using GalvaRia.URL;
using GalvaRia.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.TradeCenter
{
    public partial class TradeCaller : ITradeCaller, ITradeAccountMetadataProvider, IDisposable
    {
        public async Task<ResultInfo> CancelOptOrderAsync(CancelExecOrderArg _arg)
        {
            if (null == tradeAdapter || isStopped)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            // An adapter that does not implement IOptTradeAdapter gets a -1 result at once, and no
            // task is started.
            var option = tradeAdapter as IOptTradeAdapter;
            if (null == option)
                return new ResultInfo(-1, "暂不支持期权交易");
            return await Task.Run(() =>
            {
                // The task uses the local option reference it captured, so this call keeps the
                // adapter it checked even if tradeAdapter changes later.
                return RunWithCaptureArg<ResultInfo, CancelExecOrderArg>(BusinessType.CANCEL_EXECORDER_CALL, a => CancelExecOrder2(option, a), _arg);
            }).ConfigureAwait(false);
        }
        public async Task<ResultInfo> CancelOrderAsync(CancelOrderArg _arg)
        {
            // The adapter call and the argument are passed in together with a factory for the -1
            // result, so the helper can build that result itself.
            var result = await RunAdapterWithArgAsync<CancelOrderArg, ResultInfo>(BusinessType.CANCEL_ORDER_CALL,
                (ta, a) => { return ta.CancelOrder(a); }, _arg, () => { return new ResultInfo(-1, "账号已退出"); }).ConfigureAwait(false);
            // Only failures are published to the user trade log, tagged with BrokerAccount. When
            // UserTradeLogService is null, nothing is published.
            if (result.IsError)
            {
                UserTradeLogService?.Publish($"撤单失败 原因：{result.ErrorMsg}", BrokerAccount);
            }

            return result;
        }
        public async Task<ResultInfo> CertDelayAsync()
        {
            if (tradeAdapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            // Certificate support is optional; the cast decides it, and each certificate method
            // returns its own -1 message.
            var certAdapter = tradeAdapter as ICertTradeAdapter;
            if (null == certAdapter)
            {
                return new ResultInfo(-1, "不支持国密证书延期");
            }
            return await Task.Run(() =>
            {
                return certAdapter.CertDelay();
            }).ConfigureAwait(false);
        }
        public async Task<ResultInfo> CertEnrollAsync()
        {
            if (tradeAdapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var certAdapter = tradeAdapter as ICertTradeAdapter;
            if (null == certAdapter)
            {
                return new ResultInfo(-1, "不支持国密");
            }
            return await Task.Run(() =>
            {
                return certAdapter.CertEnroll();
            }).ConfigureAwait(false);
        }
        public async Task<ResultInfo<List<SMCertInfo>>> CertQuery()
        {
            if (tradeAdapter == null)
            {
                return new ResultInfo<List<SMCertInfo>>(-1, "账号已退出", null);
            }
            var certAdapter = tradeAdapter as ICertTradeAdapter;
            if (null == certAdapter)
            {
                return new ResultInfo<List<SMCertInfo>>(-1, "不支持国密证书查询", null);
            }
            return await Task.Run(() =>
            {
                return certAdapter.CertQuery();
            }).ConfigureAwait(false);
        }
        public async Task<ResultInfo> CertRevokeAsync(string certNo)
        {
            if (tradeAdapter == null)
            {
                return new ResultInfo(-1, "账号已退出");
            }
            var certAdapter = tradeAdapter as ICertTradeAdapter;
            if (null == certAdapter)
            {
                return new ResultInfo(-1, "不支持国密证书废弃");
            }
            // The blank certificate number is checked after the capability check. An adapter
            // without support therefore reports that first, even when certNo is blank.
            if (string.IsNullOrWhiteSpace(certNo)) { return new ResultInfo(-1, "证书编号为空"); }
            return await Task.Run(() =>
            {
                return certAdapter.CertRevoke(certNo);
            }).ConfigureAwait(false);
        }
        public async Task<ResultInfo<AssetInfo>> GetAssetAsync()
        {
            if (tradeAdapter == null || isStopped)
            {
                return new ResultInfo<AssetInfo>(-1, "账号已退出", null);
            }
            // maxRetryCount works as a gate for asset queries. Calls that see 0 or 1 go ahead and
            // raise it to 1 or 2; a call that sees 2 returns the -1 result without querying.
            if (maxRetryCount >= 2)
            {
                return new ResultInfo<AssetInfo>(-1, "exist asset querying...", null);
            }
            Interlocked.Increment(ref maxRetryCount);
            // LongRunning hints to the scheduler that GetAsset should get its own thread rather
            // than a pool thread.
            return await Task.Factory.StartNew(GetAsset, TaskCreationOptions.LongRunning).ConfigureAwait(false);
        }
        public async Task<ResultInfo<double>> GetBankBalanceAsync(GetBankBalanceArg _arg)
        {
            return await RunAdapterWithArgAsync<GetBankBalanceArg, ResultInfo<double>>(BusinessType.BANKBALANCE_CALL,
                (ta, a) => { return ta.GetBankBalance(a); }, _arg, () => { return new ResultInfo<double>(-1, "账号已退出"); }).ConfigureAwait(false);
        }
    }
}
