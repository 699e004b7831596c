using System.Net;
using System.Net.Sockets;
using App.QuoteAdapters;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCenter.ReplyData;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.QuoteCenter.Data
{
    /// <summary>
    /// 数据中心
    /// </summary>
    public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// 行情健康状态
        /// </summary>
        private enum HealthState
        {
            CoreUnavailable = 0,
            HealthObserve = 1,
            Stopped = 2
        }

        /// <summary>
        /// 字段分组的请求方式
        /// </summary>
        private enum FetchMode
        {
            Default = 0,
            Legacy = 1,
            Batched = 2
        }

        /// <summary>
        /// 请求 V2 分时数据
        /// </summary>
        /// <param name="id">协议编号</param>
        /// <param name="security">证券</param>
        /// <param name="range">请求范围</param>
        /// <param name="quoteFields">返回字段</param>
        /// <returns>分时数据</returns>
        public async Task<ITrendReplyData> RequestTrendV2(int id, Security security, string range, IEnumerable<QuoteField> quoteFields)
        {
            // Copies the caller's fields so the additions below never change the sequence passed
            // in.
            List<QuoteField> fields = quoteFields.ToList();
            // For protocol 207, latest and date_time are always requested, added once at the end
            // if absent. Example: [volume] becomes [volume, latest, date_time].
            if (id == 207)
            {
                if (fields.IndexOf(QuoteFields.latest) < 0)
                {
                    fields.Add(QuoteFields.latest);
                }
                if (fields.IndexOf(QuoteFields.date_time) < 0)
                {
                    fields.Add(QuoteFields.date_time);
                }
            }
            string request = ProtocolV2RequestBuilders.Trend(id, SecurityConverter.ToProtocolRef(security), range, SecurityConverter.ToCodeStrings(fields));
            return new TrendReplyData(await RequestDataV2Async(request), null);
        }

        /// <summary>
        /// 按字段分组并发请求 V2 分时数据
        /// </summary>
        /// <param name="security">证券</param>
        /// <param name="range">请求范围</param>
        /// <param name="quoteFields">返回字段</param>
        /// <returns>各分组的分时数据</returns>
        public async Task<IEnumerable<ITrendReplyData>> RequestTrendListV2(Security security, string range, IEnumerable<QuoteField> quoteFields)
        {
            // One request per field group. An empty group list yields an empty result array
            // without any request.
            List<QuoteFieldGroup> groups = BuildFieldGroups(quoteFields, FetchMode.Batched);
            List<Task<ITrendReplyData>> tasks = new();
            foreach (QuoteFieldGroup group in groups)
            {
                tasks.Add(RequestTrendV2(group.GroupId, security, range, group.QuoteFields));
            }
            // Results keep the order of the groups, not the order of completion. If any group
            // request fails, the awaited WhenAll throws and no partial results are returned.
            return await Task.WhenAll(tasks.ToArray());
        }

        /// <summary>
        /// 请求指定时间段的 V2 实时数据
        /// </summary>
        /// <param name="security">证券</param>
        /// <param name="quoteFields">返回字段</param>
        /// <param name="startTime">开始时间</param>
        /// <param name="endTime">结束时间</param>
        /// <returns>实时数据</returns>
        public async Task<IRealTimeReplyData> RequestRealtimeRangeV2(Security security, IEnumerable<QuoteField> quoteFields, string startTime, string endTime)
        {
            // Materialized once, because the same list is used for the datatype pairs and again
            // for parsing the reply.
            List<QuoteField> fields = quoteFields.ToList();
            string request = BuildV2Request(new string[]
            {
                "id=305",
                $"market={security.Market}",
                $"code={security.Code}",
                BuildPairList("datatype", fields.Select(field => field.Id.ToString())),
                "start=" + startTime,
                "end=" + endTime
            });
            return new RealtimeReplyData(await RequestDataV2Async(request), security, fields);
        }

        /// <summary>
        /// 发送 V2 请求
        /// </summary>
        /// <param name="request">请求内容</param>
        /// <returns>V2 应答</returns>
        public async Task<IDataResponseV2> RequestDataV2(string request)
        {
            return await RequestDataV2Async(request);
        }

        /// <summary>
        /// 发送 V3 请求
        /// </summary>
        /// <param name="request">请求内容</param>
        /// <returns>V3 应答</returns>
        public async Task<IDataResponseV3> RequestDataV3(string request)
        {
            return await RequestDataV3Async(request);
        }

        /// <summary>
        /// 请求委托明细
        /// </summary>
        /// <param name="security">证券</param>
        /// <param name="orderId">委托编号</param>
        /// <returns>V3 应答</returns>
        public async Task<IDataResponseV3> RequestOrderDetail(Security security, long orderId)
        {
            // The market is sent by its OldID, not by security.Market itself.
            return await RequestDataV3Async(ProtocolV3RequestBuilders.OrderDetail(MarketEx.Info(security.Market).OldID.ToString(), security.Code.ToString(), orderId));
        }

        /// <summary>
        /// 解析站点地址，优先使用 IPv4 地址
        /// </summary>
        /// <param name="address">地址或域名</param>
        /// <param name="port">端口</param>
        /// <returns>解析失败时返回 null</returns>
        private static async Task<IPEndPoint?> ResolveEndpointAsync(string address, int port)
        {
            // Literal IP addresses skip DNS entirely.
            if (IPAddress.TryParse(address, out IPAddress? parsed))
            {
                return new IPEndPoint(parsed, port);
            }
            try
            {
                IPAddress[] addresses = await Dns.GetHostAddressesAsync(address);
                // Prefers the first IPv4 address and falls back to the first address of any
                // family. An empty result gives null.
                IPAddress? selected = addresses.FirstOrDefault(item => item.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
                return selected == null ? null : new IPEndPoint(selected, port);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"Resolve site endpoint failed, address={address}, port={port}, error={ex}");
                return null;
            }
        }

        /// <summary>
        /// 网络看门狗回调，根据本地网络与行情健康状态驱动恢复
        /// </summary>
        /// <param name="isConnected">本地网络是否可用</param>
        /// <returns>是否已停止自动连接</returns>
        internal async Task<bool> OnConnectionWatchdogAsync(bool isConnected)
        {
            // The first call after a real change reports networkChanged. Repeated calls with the
            // same state do not repeat the disconnect or recovery handling.
            bool networkChanged = SetLocalNetworkAvailable(isConnected);
            if (!isConnected)
            {
                if (networkChanged)
                {
                    LogHelper.Quote.LogInfo($"本地网络断开,请检查用户网络情况! isNetConnect:{isConnected} ");
                    OnLocalNetworkUnavailable();
                }
            }
            // Checked after the disconnect handling so a network drop is still recorded when
            // auto-connect is stopped. Only this path returns true.
            if (IsStopAutoConnected)
            {
                return true;
            }
            // With no local network, no health check or recovery is attempted.
            if (!isConnected)
            {
                return false;
            }
            // Recovery notification comes before the health check, so the check sees the recovered
            // network state.
            if (networkChanged)
            {
                OnLocalNetworkRecovered();
            }
            HealthState state = GetQuoteHealth();
            // Stopped is recorded under the health-observe label as well, since only
            // CoreUnavailable gets its own label.
            UpdateHealthState(state == HealthState.CoreUnavailable ? "watchdog-core-unavailable" : "watchdog-health-observe", false);
            // In the Stopped state the pending disconnect is settled instead of running recovery.
            if (state == HealthState.Stopped)
            {
                ResolvePendingDisconnect();
                return false;
            }
            await RecoverHealthStateAsync(isConnected, state);
            return false;
        }

        /// <summary>
        /// 切换连接站点
        /// </summary>
        /// <param name="siteHost">站点地址</param>
        /// <param name="siteCode">站点编码</param>
        /// <param name="siteIndex">站点序号</param>
        /// <returns>切换结果</returns>
        public async Task<QuoteConnectionSiteSwitchResult> SwitchSiteAsync(string siteHost, string siteCode, int siteIndex)
        {
            return await connectionController.SwitchSiteAsync(siteHost, siteCode, siteIndex);
        }
    }
}
