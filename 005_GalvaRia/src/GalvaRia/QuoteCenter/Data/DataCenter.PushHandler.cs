/*
 * Forwards CBAS event lines and monitor pushes from the quote data center to the V2 request
 * channel. DataPushHandler hooks the response singleton's monitor event and gives it the V2 and V3
 * session dispatchers before starting its push task. CBAS lines are either sent at once or held in
 * a lock-guarded list until a threshold is reached, then joined and sent through
 * owner.RequestDataV2Async. QuoteFieldGroup gathers securities and quote fields under a market and
 * group id, and merges in another group's entries without duplicates.
 */
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.Quote;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.QuoteCore.Snappy;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace GalvaRia.QuoteCenter.Data
{
    public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource, IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService, IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// 负责埋点上报与监控推送的转发。
        /// </summary>
        private sealed class DataPushHandler
        {
            private readonly DataCenter owner;

            internal DataPushHandler(DataCenter owner)
            {
                this.owner = owner;
            }

            /// <summary>
            /// Both dispatchers are assigned before StartPushTask so they are in place when the
            /// task starts. Each call adds another MonitorPushed subscription, so calling it twice
            /// would forward each push twice.
            /// </summary>
            internal void RegisterPushHandlers()
            {
                DataResponseDataCenter.GetInstance().MonitorPushed += OnMonitorPushed;
                DataResponseDataCenter.GetInstance().SessionDispatcherV2 = owner.SessionDispatcherV2;
                DataResponseDataCenter.GetInstance().SessionDispatcherV3 = owner.SessionDispatcherV3;
                DataResponseDataCenter.GetInstance().StartPushTask();
            }

            /// <summary>
            /// A blank or whitespace-only line from BuildCbasLine is logged and dropped. Otherwise
            /// IsRightNow decides whether the line is sent at once or buffered.
            /// </summary>
            internal async Task ReportCbasAsync2(CbasEventReport report)
            {
                ArgumentNullException.ThrowIfNull(report);
                string line = owner.BuildCbasLine(report);
                if (string.IsNullOrWhiteSpace(line))
                {
                    LogHelper.Quote.LogWarn("DataCenter.ReportCbasAsync: 埋点请求缺少有效页面或行为路径，已跳过发送。");
                    return;
                }

                await FlushHardwareCbasAsync(line, report.IsRightNow);
            }

            internal async Task SendCbasStringAsync(string text, bool isRequest)
            {
                // A null result means FlushCbasBatch produced nothing to send, so no request is
                // made.
                byte[] bytes = FlushCbasBatch(text, isRequest);
                if (bytes == null)
                {
                    return;
                }

                await owner.RequestDataV2Async(ProtocolV2PushBuilders.Cbas(bytes));
            }

            internal async Task SendGbkCbasAsync(string text)
            {
                // This variant encodes the text as GBK rather than UTF-8; the builder compresses it.
                await owner.RequestDataV2Async(ProtocolV2PushBuilders.CbasC13(EncodingHelper.GbkEncoding.GetBytes(text)));
            }

            /// <summary>
            /// Every read and write of the pending list and the builder happens under
            /// PendingLogLock. The network await happens only after the lock is released, because a
            /// lock cannot span an await.
            /// </summary>
            internal async Task FlushHardwareCbasAsync(string line, bool flush)
            {
                byte[] bytes = null;
                lock (PendingLogLock)
                {
                    if (flush)
                    {
                        // A flush sends every buffered line, each followed by "\r\n", and the
                        // current line last with no trailing separator.
                        foreach (string pending in PendingLogLines)
                        {
                            ResponseBuilder.Append(pending);
                            ResponseBuilder.Append("\r\n");
                        }

                        PendingLogLines.Clear();
                        ResponseBuilder.Append(line);
                        // Only an empty builder, meaning no pending lines and an empty line, is
                        // skipped here.
                        if (ResponseBuilder.Length == 0)
                        {
                            return;
                        }

                        bytes = Encoding.UTF8.GetBytes(ResponseBuilder.ToString());
                        ResponseBuilder.Clear();
                    }
                    else
                    {
                        // For example, with a threshold of 3, calls one to three only buffer their
                        // lines. The fourth call sends "a\r\nb\r\nc\r\nd" and empties the list.
                        if (PendingLogLines.Count < BatchFlushThreshold)
                        {
                            PendingLogLines.Add(line);
                            return;
                        }

                        foreach (string pending in PendingLogLines)
                        {
                            ResponseBuilder.Append(pending);
                            ResponseBuilder.Append("\r\n");
                        }

                        PendingLogLines.Clear();
                        ResponseBuilder.Append(line);
                        bytes = Encoding.UTF8.GetBytes(ResponseBuilder.ToString());
                        ResponseBuilder.Clear();
                    }
                }

                if (bytes == null)
                {
                    return;
                }

                // The builder Snappy-compresses and Base64-encodes the UTF-8 text for the V2 push.
                await owner.RequestDataV2Async(ProtocolV2PushBuilders.HardwareCbas(bytes));
                // The builder is already cleared inside the first locked section, so clearing it
                // again here leaves it empty.
                lock (PendingLogLock)
                {
                    ResponseBuilder.Clear();
                }
            }

            internal async Task SendCbasBytesAsync(byte[] bytes)
            {
                // The builder only Base64-encodes these bytes, with no Snappy compression.
                await owner.RequestDataV2Async(ProtocolV2PushBuilders.C8Cbas(bytes));
            }

            private void OnMonitorPushed(DataResponse response)
            {
                // If no handler is set, the push is dropped.
                owner.pushedHandler?.Invoke(response);
            }
        }

        /// <summary>
        /// Holds the quote fields requested for a set of securities under one group id.
        /// </summary>
        private sealed class QuoteFieldGroup
        {
            public List<QuoteField> QuoteFields;

            public int GroupId;

            public List<Security> Securities;

            public bool IsSameGroup(QuoteFieldGroup other)
            {
                // Groups match on the first security's market plus GroupId. First() throws if
                // either Securities list is empty.
                return Securities.First().Market == other.Securities.First().Market && GroupId == other.GroupId;
            }

            /// <summary>
            /// Appends only the entries not already present, as judged by IndexOf equality, and
            /// keeps the existing order. For example, [A,B] merged with [B,C] gives [A,B,C].
            /// </summary>
            public void MergeFrom(QuoteFieldGroup other)
            {
                foreach (Security security in other.Securities)
                {
                    if (Securities.IndexOf(security) < 0)
                    {
                        Securities.Add(security);
                    }
                }

                foreach (QuoteField field in other.QuoteFields)
                {
                    if (QuoteFields.IndexOf(field) < 0)
                    {
                        QuoteFields.Add(field);
                    }
                }
            }
        }
    }
}
