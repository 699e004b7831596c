/*
 * Locates quote sessions by tag, picks and describes V2 server groups, builds and sends
 * tab-separated CBAS event lines, and runs the reconnect watchdog for the quote connection. A
 * CbasEventReport is turned into a line by BuildCbasLine, then GBK-encoded and sent by
 * PushCbasC13; PushCbas instead collects lines in the static RequestCache under RequestCacheLock
 * until a batch is flushed. Every push is sent through RequestDataV2Async and is dropped while
 * IsM_hqViceOnlined is false. GetQuoteHealth sorts the connection into three states, and the
 * WaitForOnlineAsync loop acts on them: it reconnects sites when the core is down and recovers
 * offline sessions when the set is degraded. The public events store their handlers in private
 * delegate fields that other members invoke.
 */
using App.QuoteAdapters;
using GalvaRia.Http;
using GalvaRia.Interface.Cbas;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.QuoteCenter.Auth;
using GalvaRia.QuoteCenter.Diagnostics;
using GalvaRia.QuoteCenter.Protocols;
using GalvaRia.QuoteCore.Protocols;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace GalvaRia.QuoteCenter.Data
{
    /// <summary>
    /// 改造后的数据中心，提供全局会话管理及多SessionDispatcher支持
    /// </summary>
    public partial class DataCenter : IQuoteDataCore, IQuoteDiagnosticsSource
        , IQuoteConnectionSiteService, IQuoteReconnectNotificationService, IQuoteKickUserNotificationService
        , IQuoteMarketInitializationNotificationService, IQuoteMarketCacheInvalidationService
    {
        /// <summary>
        /// Only V2 and V3 sessions can report online; null or any other session type counts as
        /// offline.
        /// </summary>
        private static bool IsSessionOnline(IDataSession session)
        {
            DataSessionV2 sessionV2 = session as DataSessionV2;
            if (sessionV2 != null)
            {
                return sessionV2.IsOnline;
            }

            if (session is DataSessionV3 sessionV3)
            {
                return sessionV3.IsOnline;
            }

            return false;
        }

        /// <summary>
        /// The part before the first colon picks the V2 or V3 dictionary, matched
        /// case-insensitively, and the rest is the key. For example, "&lt;GroupTypeV3&gt;:abc"
        /// returns the V3 session stored under "abc". If there is no prefix, the prefix is unknown
        /// or the key is missing, the whole tag goes to FindSessionByTags.
        /// </summary>
        private IDataSession ResolveSession(string tag)
        {
            if (TrySplitTag(tag, out string groupType, out string key))
            {
                if (string.Equals(groupType, GroupTypeV2, StringComparison.OrdinalIgnoreCase)
                    && SessionDispatcherV2.SessionDictionary.TryGetValue(key, out DataSessionV2 sessionV2))
                {
                    return sessionV2;
                }

                if (string.Equals(groupType, GroupTypeV3, StringComparison.OrdinalIgnoreCase)
                    && SessionDispatcherV3.SessionDictionary.TryGetValue(key, out DataSessionV3 sessionV3))
                {
                    return sessionV3;
                }
            }

            return FindSessionByTags(tag);
        }

        private static string BuildTag(string groupType, string key)
        {
            return groupType + ":" + key;
        }

        private static string BuildIndexedTag(string groupType, string host, string tags, int index)
        {
            return $"{groupType}:{host}:{tags}:{index}";
        }

        /// <summary>
        /// The split is at the first colon only, so the key keeps later colons: an indexed tag
        /// "g:host:tags:0" splits into "g" and "host:tags:0". A tag that starts with a colon or has
        /// none is not split and comes back whole as the key. The tag must not be null.
        /// </summary>
        private static bool TrySplitTag(string tag, out string groupType, out string key)
        {
            int separatorIndex = tag.IndexOf(':');
            if (separatorIndex > 0)
            {
                groupType = tag.Substring(0, separatorIndex);
                key = tag.Substring(separatorIndex + 1);
                return true;
            }

            groupType = string.Empty;
            key = tag;
            return false;
        }

        private static string JoinServiceTags(string[] serviceTags)
        {
            // A null tag array joins to an empty string. ["16","32"] becomes "16,32". This joined
            // form is the key for FindSessionByTags and the value compared in IsSameServerGroup.
            return string.Join(",", serviceTags ?? Array.Empty<string>());
        }

        /// <summary>
        /// Prefers a group whose session is online, then the first group; returns null only when
        /// the list is empty.
        /// </summary>
        private QuoteServer SelectActiveServerGroup()
        {
            // The pattern match is false for a null result and for V3 sessions, so only an online
            // V2 session makes its group preferred. The fallback group may therefore have no
            // online session.
            return ServerGroupsV2.FirstOrDefault(group =>
                       FindSessionByTags(JoinServiceTags(group.ServiceTags)) is DataSessionV2 { IsOnline: true }
                   )
                   ?? ServerGroupsV2.FirstOrDefault();
        }

        /// <summary>
        /// Returns null when there are no groups, or when the chosen group's joined tags find no
        /// session or a session that is not V2. The session may be offline when the fallback group
        /// was chosen.
        /// </summary>
        private DataSessionV2 GetPrimaryV2Session()
        {
            QuoteServer group = SelectActiveServerGroup();
            if (group == null)
            {
                return null;
            }

            string tags = JoinServiceTags(group.ServiceTags);
            return FindSessionByTags(tags) as DataSessionV2;
        }

        /// <summary>
        /// Host is compared case-insensitively and the joined tags ordinally, so the tag order
        /// matters: ["16","32"] and ["32","16"] are different groups. A null on either side gives
        /// false, even when both are null.
        /// </summary>
        private static bool IsSameServerGroup(QuoteServer left, QuoteServer right)
        {
            if (left == null || right == null)
            {
                return false;
            }

            return string.Equals(left.HostOrIp, right.HostOrIp, StringComparison.OrdinalIgnoreCase)
                   && left.Port == right.Port
                   && string.Equals(JoinServiceTags(left.ServiceTags), JoinServiceTags(right.ServiceTags), StringComparison.Ordinal);
        }

        private static string DescribeServerGroups(IEnumerable<QuoteServer> serverGroups)
        {
            if (serverGroups == null)
            {
                return "null";
            }

            List<string> descriptions = new List<string>();
            int index = 0;
            foreach (QuoteServer group in serverGroups)
            {
                // The standard-tag test is checked before the 64-tag test, so a group with both
                // tags is "main". Extra groups use their position in the whole sequence, so the
                // third group reads "extra-2".
                string role = group.HasStandardTags()
                    ? "main"
                    : group.HasTag64()
                        ? "vice"
                        : $"extra-{index}";
                string tags = JoinServiceTags(group.ServiceTags);
                // Lists at most eight markets and adds an overflow count: a group with 11 markets
                // shows the first eight, then "|...(+3)". Endpoints are capped at four and, unlike
                // DescribeServerGroup, print as nothing rather than "none" when absent.
                string markets = string.Join(
                    "|",
                    group.SupportedMarkets.Take(8).Select(market => market.ToString())
                );
                if (group.SupportedMarkets.Count > 8)
                {
                    markets += $"|...(+{group.SupportedMarkets.Count - 8})";
                }

                descriptions.Add($"[{index}:{role}] host={group.HostOrIp}:{group.Port}, tags={tags}, supportedMarkets={markets}, endpoints={string.Join("|", group.AddressList.Take(4).Select(endPoint => endPoint.ToString()))}");
                index++;
            }

            // "empty" marks an enumerable with no groups, as distinct from the "null" result
            // above.
            return descriptions.Count == 0 ? "empty" : string.Join("; ", descriptions);
        }

        private string DescribeConnectionState()
        {
            // The main group is the one whose first service tag is exactly "hq_main". Its index is
            // -1 and its text "none" when no group has that tag.
            QuoteServer mainGroup = ServerGroupsV2.FirstOrDefault(group =>
                string.Equals(group.ServiceTags.FirstOrDefault(), "hq_main", StringComparison.Ordinal)
            );
            int mainIndex = mainGroup == null ? -1 : ServerGroupsV2.IndexOf(mainGroup);
            string mainText = mainGroup == null ? "none" : DescribeServerGroup(mainGroup, mainIndex, "main");

            // The core group is whichever group SelectActiveServerGroup prefers, so it can be the
            // same group as the main group.
            QuoteServer coreGroup = this.SelectActiveServerGroup();
            int coreIndex = coreGroup == null ? -1 : ServerGroupsV2.IndexOf(coreGroup);
            string coreText = coreGroup == null ? "none" : DescribeServerGroup(coreGroup, coreIndex, "core");
            // Counts offline V2 sessions whose site tag, the first service tag of their group, is
            // not "hq_main".
            int nonCoreOfflineCount = SessionDispatcherV2.OfflinedSessions.Count(session =>
                !string.Equals(session.CurrentDataServerGroup?.ServiceTags.FirstOrDefault(), "hq_main", StringComparison.Ordinal)
            );

            // Produces a single log-ready line that combines the site flag, the two online flags,
            // the offline count and both group descriptions.
            return $"isSign={isPrimarySiteActive}, v2GroupCount={ServerGroupsV2.Count}, mainOnline={IsM_hqMainOnlined}, coreOnline={IsM_hqViceOnlined}, nonCoreOfflineCount={nonCoreOfflineCount}, mainGroup={mainText}, coreGroup={coreText}";
        }

        private static string DescribeServerGroup(QuoteServer group, int index, string role)
        {
            string tags = JoinServiceTags(group.ServiceTags);
            // At most four endpoints are printed; an empty address list prints "none".
            string endpoints = group.AddressList.Count == 0
                ? "none"
                : string.Join(
                    "|",
                    group.AddressList.Take(4).Select(endPoint => endPoint.ToString())
                );
            return $"[{index}:{role}] host={group.HostOrIp}:{group.Port}, tags={tags}, endpoints={endpoints}";
        }

        /// <summary>
        /// A blank site name, or the literal default-site name, falls back to fallbackName and then
        /// to a fixed unnamed label, each suffixed with the index. For example, ("", "A", 2) gives
        /// "A:2".
        /// </summary>
        private static string FormatSiteName(string siteName, string fallbackName, int index)
        {
            if (!string.IsNullOrWhiteSpace(siteName) && !string.Equals(siteName, "默认站点", StringComparison.Ordinal))
            {
                return $"{siteName}:{index}";
            }

            if (!string.IsNullOrWhiteSpace(fallbackName))
            {
                return $"{fallbackName}:{index}";
            }

            return $"未命名站点:{index}";
        }

        /// <summary>
        /// Returns -5 when the result, its map or the "VerifyCode" entry is missing, or when the
        /// entry is not an integer.
        /// </summary>
        private static int GetVerifyCode(LoginResult loginResult)
        {
            if (loginResult?.ResultMap != null
                && loginResult.ResultMap.TryGetValue("VerifyCode", out string verifyText)
                && int.TryParse(verifyText, out int verifyCode))
            {
                return verifyCode;
            }

            return -5;
        }

        /// <summary>
        /// Picks the first available message in this order: the "S-Name" site name, then a failure
        /// text with the verify code, then a failure text with the endpoint.
        /// </summary>
        private static string GetSiteSwitchMessage(LoginResult loginResult, IPEndPoint endPoint)
        {
            if (loginResult?.ResultMap != null)
            {
                if (loginResult.ResultMap.TryGetValue("S-Name", out string siteName)
                    && !string.IsNullOrWhiteSpace(siteName))
                {
                    return siteName;
                }

                if (loginResult.ResultMap.TryGetValue("VerifyCode", out string verifyCode)
                    && !string.IsNullOrWhiteSpace(verifyCode))
                {
                    return "站点切换失败，返回码 " + verifyCode;
                }
            }

            return $"站点切换失败：{endPoint}";
        }

        /// <summary>
        /// The delegate may be unset, in which case nothing happens.
        /// </summary>
        private void InvokeRecoveryAction()
        {
            recoveryAction?.Invoke();
        }

        /// <summary>
        /// Subscribers of ReconnectTipRequested receive showTip, which is false unless a caller
        /// passes true.
        /// </summary>
        private void RaiseReconnectTip(bool showTip = false)
        {
            connectionStateChanged?.Invoke(showTip);
        }

        /// <summary>
        /// Null reports are ignored. A path that BuildCbasLine rejects is logged with its raw
        /// segments and kind, and nothing is sent. A valid line skips batching and goes straight to
        /// PushCbasC13.
        /// </summary>
        public async Task ReportCbasAsync(CbasEventReport report)
        {
            if (report == null)
            {
                return;
            }

            string line = BuildCbasLine(report);
            if (string.IsNullOrWhiteSpace(line))
            {
                GalvaRia.Logging.LogHelper.Quote.LogWarn($"C13路径无效:path={string.Join("/", report.PathSegments)};kind={report.Kind}");
                return;
            }

            await this.PushCbasC13(line);
        }

        public async Task PushCbas(string value, bool isRightNow)
        {
            // The batch is taken before the online check. When the vice side is offline, a flushed
            // batch is neither sent nor put back into the cache.
            byte[] payload = FlushCbasBatch(value, isRightNow);

            if (IsM_hqViceOnlined)
            {
                if (payload != null && payload.Length > 0)
                {
                    await RequestDataV2Async(ProtocolV2PushBuilders.Cbas(payload));
                }
            }
        }

        /// <summary>
        /// RequestCache and SharedRequestBuilder are static and shared by every caller, so both are
        /// touched only inside RequestCacheLock, and the builder is cleared before the lock is
        /// released. The atomic increment gives each queued line its own cache key.
        /// </summary>
        private static byte[] FlushCbasBatch(string text, bool isRightNow)
        {
            int sequence = Interlocked.Increment(ref activeSessionCount);
            lock (RequestCacheLock)
            {
                // A deferred line is stored first and returns null until the cache reaches
                // BatchFlushThreshold. The call that reaches it flushes every cached line, its own
                // included.
                if (!isRightNow)
                {
                    RequestCache.Add(sequence, text);
                    if (RequestCache.Count < BatchFlushThreshold)
                    {
                        return null;
                    }
                }

                // Each cached line gets a trailing CRLF, in the cache's enumeration order. With
                // "a" and "b" cached, an immediate "c" yields "a\r\nb\r\nc". A deferred flush of
                // "a", "b", "c" ends with a CRLF after "c".
                foreach (KeyValuePair<int, string> entry in RequestCache)
                {
                    SharedRequestBuilder.Append(entry.Value);
                    SharedRequestBuilder.Append("\r\n");
                }

                RequestCache.Clear();
                if (isRightNow)
                {
                    SharedRequestBuilder.Append(text);
                }

                // An immediate call with empty text and an empty cache leaves nothing to send and
                // returns null.
                if (SharedRequestBuilder.Length == 0)
                {
                    return null;
                }

                byte[] bytes = EncodingHelper.GbkEncoding.GetBytes(SharedRequestBuilder.ToString());
                SharedRequestBuilder.Clear();
                return bytes;
            }
        }

        /// <summary>
        /// Sends a single pre-built line right away without batching, GBK-encoded as a C13 push.
        /// </summary>
        public async Task PushCbasC13(string value)
        {
            // A null value encodes to zero bytes, so nothing is sent.
            byte[] payload = EncodingHelper.GbkEncoding.GetBytes(value ?? string.Empty);

            if (IsM_hqViceOnlined)
            {
                if (payload != null && payload.Length > 0)
                {
                    await RequestDataV2Async(ProtocolV2PushBuilders.CbasC13(payload));
                }
            }
        }

        /// <summary>
        /// Hardware reports go through the push handler's batch; while the vice side is offline the
        /// report is dropped.
        /// </summary>
        public async Task PushHardwareCbas(string value, bool isRightNow)
        {
            if (string.IsNullOrWhiteSpace(value) || !IsM_hqViceOnlined)
            {
                return;
            }

            // The string is passed as-is; batching and sending for hardware reports happen in
            // sessionWatcher.
            await sessionWatcher.FlushHardwareCbasAsync(value, isRightNow);
        }

        /// <summary>
        /// Null or empty buffers are ignored.
        /// </summary>
        public async Task PushC8Cbas(byte[] bufferBytes)
        {
            if (bufferBytes == null || bufferBytes.Length == 0 || !IsM_hqViceOnlined)
            {
                return;
            }

            await RequestDataV2Async(ProtocolV2PushBuilders.C8Cbas(bufferBytes));
        }

        /// <summary>
        /// Blank segments are dropped and the rest trimmed. An Action needs two segments and other
        /// kinds need one. An empty return tells ReportCbasAsync the path is invalid.
        /// </summary>
        private string BuildCbasLine(CbasEventReport report)
        {
            List<string> segments = new List<string>();
            foreach (string segment in report.PathSegments)
            {
                if (!string.IsNullOrWhiteSpace(segment))
                {
                    segments.Add(segment.Trim());
                }
            }

            int minimumSegments = report.Kind == CbasEventKind.Action ? 2 : 1;
            if (segments.Count < minimumSegments)
            {
                return string.Empty;
            }

            string clientId = GetClientId();
            // "hf" is added after the length check, so it does not count toward the minimum.
            // ["Menu"," Open "] as an Action becomes "hf_Menu.Open".
            segments.Insert(0, "hf");
            // There are 19 fields in fixed positions, and the empty strings hold their slots;
            // adding, removing or reordering an entry shifts every later column. The client id
            // appears twice: with the version appended, and alone as the last field.
            string[] fields =
            [
                NextCbasSequence().ToString(),
                GetEventTimeSeconds(report).ToString(),
                JoinEventPath(report.Kind, segments),
                FormatKeyInput(report.KeyInput),
                FormatMouseInput(report.MouseInput),
                NormalizeThemeName(report.ThemeName),
                string.Empty,
                GetUserId(),
                GetQsid(),
                GetOsVersionLabel(),
                AppendAppVersion(clientId),
                MapEventKind(report.Kind),
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                FormatExtraFields(report.ExtraFields),
                clientId
            ];
            return string.Join('\t', fields);
        }

        /// <summary>
        /// The sequence counts up from 1. When an increment reaches LargeLimit, the counter is
        /// reset to 0 and the value it held is returned, which is at least LargeLimit; the next
        /// call returns 1.
        /// </summary>
        private static int NextCbasSequence()
        {
            int sequence = Interlocked.Increment(ref cbasSequenceNumber);
            if (sequence >= LargeLimit)
            {
                return Interlocked.Exchange(ref cbasSequenceNumber, 0);
            }

            return sequence;
        }

        /// <summary>
        /// Only the last underscore becomes a dot, even if it came from inside a segment:
        /// ["hf","a","b_c"] gives "hf_a_b.c". Other kinds keep all underscores.
        /// </summary>
        private static string JoinEventPath(CbasEventKind kind, IReadOnlyList<string> segments)
        {
            string path = string.Join("_", segments);
            if (kind == CbasEventKind.Action)
            {
                int lastIndex = path.LastIndexOf('_');
                if (lastIndex >= 0)
                {
                    StringBuilder builder = new StringBuilder(path);
                    builder[lastIndex] = '.';
                    return builder.ToString();
                }
            }

            return path;
        }

        /// <summary>
        /// Entries with blank keys are skipped, and count places commas only between entries that
        /// are written. {" k ":" v ", "":"x"} gives "k:v". A null value is written as an empty
        /// string.
        /// </summary>
        private static string FormatExtraFields(IReadOnlyDictionary<string, string> extraFields)
        {
            if (extraFields == null || extraFields.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            int count = 0;
            foreach (KeyValuePair<string, string> field in extraFields)
            {
                if (!string.IsNullOrWhiteSpace(field.Key))
                {
                    if (count > 0)
                    {
                        builder.Append(',');
                    }

                    builder.Append(field.Key.Trim());
                    builder.Append(':');
                    builder.Append(field.Value == null ? string.Empty : field.Value.Trim());
                    count++;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Writes Ctrl, Shift and Alt as 1 or 0, then the trimmed key, or 0 when the key is blank.
        /// Ctrl+C gives "[1,0,0,C]", and null gives all zeros.
        /// </summary>
        private static string FormatKeyInput(CbasKeyInput keyInput)
        {
            if (keyInput == null)
            {
                return "[0,0,0,0]";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append('[');
            builder.Append(keyInput.CtrlPress ? '1' : '0');
            builder.Append(',');
            builder.Append(keyInput.ShiftPress ? '1' : '0');
            builder.Append(',');
            builder.Append(keyInput.AltPress ? '1' : '0');
            builder.Append(',');
            builder.Append(string.IsNullOrWhiteSpace(keyInput.KeyValue) ? "0" : keyInput.KeyValue.Trim());
            builder.Append(']');
            return builder.ToString();
        }

        /// <summary>
        /// Writes left action, wheel direction and right click in that order; null input gives
        /// "[0,0,0]".
        /// </summary>
        private static string FormatMouseInput(CbasMouseInput mouseInput)
        {
            if (mouseInput == null)
            {
                return "[0,0,0]";
            }

            StringBuilder builder = new StringBuilder();
            builder.Append('[');
            builder.Append(MapLeftAction(mouseInput.LeftAction));
            builder.Append(',');
            builder.Append(MapWheelDirection(mouseInput.WheelDirection));
            builder.Append(',');
            builder.Append(mouseInput.RightClick ? '1' : '0');
            builder.Append(']');
            return builder.ToString();
        }

        /// <summary>
        /// Any left action other than Click or DoubleClick, including none, maps to 0.
        /// </summary>
        private static int MapLeftAction(CbasMouseLeftAction action)
        {
            return action switch
            {
                CbasMouseLeftAction.Click => 1,
                CbasMouseLeftAction.DoubleClick => 2,
                _ => 0
            };
        }

        /// <summary>
        /// Up is written as negative and Down as positive; any other direction is 0.
        /// </summary>
        private static int MapWheelDirection(CbasMouseWheelDirection direction)
        {
            return direction switch
            {
                CbasMouseWheelDirection.Up => -1,
                CbasMouseWheelDirection.Down => 1,
                _ => 0
            };
        }

        /// <summary>
        /// Action and any kind not listed map to "act".
        /// </summary>
        private static string MapEventKind(CbasEventKind kind)
        {
            return kind switch
            {
                CbasEventKind.Status => "sta",
                CbasEventKind.Show => "show",
                CbasEventKind.Display => "dis",
                _ => "act"
            };
        }

        /// <summary>
        /// Aliases are matched case-insensitively after trimming. " Dark " gives "ThemeDark". An
        /// unknown name such as "Custom" passes through trimmed, with its original casing.
        /// </summary>
        private static string NormalizeThemeName(string themeName)
        {
            if (string.IsNullOrWhiteSpace(themeName))
            {
                return string.Empty;
            }

            string trimmed = themeName.Trim();
            return trimmed.ToLowerInvariant() switch
            {
                "dark" or "professionaldark" => "ThemeDark",
                "light" or "professionallight" => "ThemeLight",
                "classic" or "classicblackred" => "ThemeClassic",
                "fresh" or "freshcyangreen" => "ThemeFresh",
                "blueblack" or "financeblueblack" => "ThemeBlueBlack",
                "tradinggreen" or "tradinggreenwhite" => "ThemeTradingGreen",
                "graphitegray" or "neutralgray" => "ThemeNeutralGray",
                _ => trimmed
            };
        }

        /// <summary>
        /// A zero or negative report time falls back to the current server time.
        /// </summary>
        private static long GetEventTimeSeconds(CbasEventReport report)
        {
            if (report.OccurredAtUnixTimeSeconds > 0)
            {
                return report.OccurredAtUnixTimeSeconds;
            }

            return TimeHelper.ToLegacyUnixSeconds(DateTimeService.ServerTime);
        }

        private static string AppendAppVersion(string clientId)
        {
            string version = ApplicationHelper.GetExeVersion();
            if (string.IsNullOrWhiteSpace(version))
            {
                version = typeof(DataCenter).Assembly.GetName().Version?.ToString() ?? "1.0.0.0";
            }

            return clientId + version;
        }

        /// <summary>
        /// Non-Windows platforms get a distinct client id with a suffix.
        /// </summary>
        private static string GetClientId()
        {
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return "melvovan_mac";
            }

            return "melvovan";
        }

        private static string GetOsVersionLabel()
        {
            return ApplicationHelper.GetOperatingSystemVersionLabel();
        }

        /// <summary>
        /// The literal text "NULL" stands in for a blank user id, so the field is never empty.
        /// </summary>
        private string GetUserId()
        {
            if (!string.IsNullOrWhiteSpace(authRuntime.UserId))
            {
                return authRuntime.UserId;
            }

            return "NULL";
        }

        /// <summary>
        /// The Qsid from the auth runtime wins; a blank one falls back to the configured client
        /// Qsid.
        /// </summary>
        private string GetQsid()
        {
            if (!string.IsNullOrWhiteSpace(authRuntime.Qsid))
            {
                return authRuntime.Qsid;
            }

            return ClientQsidConfig.Qsid;
        }

        public bool IsStopAutoConnected
        {
            get { return isStopAutoConnected; }
            set { isStopAutoConnected = value; }
        }

        /// <summary>
        /// 是否手动断开后未处理的
        /// </summary>
        private bool IsManualDisconnectedUnProcessed
        {
            // This property has no field of its own and reads and writes isDisposed.
            // ResolvePendingDisconnect reads it and clears it.
            get { return isDisposed; }
            set { isDisposed = value; }
        }

        private static int CheckDelay
        {
            // Reads and writes the static CheckDelay2.
            get { return CheckDelay2; }
            set { CheckDelay2 = value; }
        }

        /// <summary>
        /// Stored in connectionStateChanged, which RaiseReconnectTip invokes.
        /// </summary>
        public event Action<bool> ReconnectTipRequested
        {
            add { connectionStateChanged += value; }
            remove { connectionStateChanged -= value; }
        }

        /// <summary>
        /// Handlers are stored in onlinedCallback.
        /// </summary>
        public event Action Onlined
        {
            add { onlinedCallback += value; }
            remove { onlinedCallback -= value; }
        }

        /// <summary>
        /// Handlers are stored in kickNotified.
        /// </summary>
        public event Action ResumeRecovered
        {
            add { kickNotified += value; }
            remove { kickNotified -= value; }
        }

        /// <summary>
        /// Handlers are stored in marketInitNotified.
        /// </summary>
        public event Action Offlined
        {
            add { marketInitNotified += value; }
            remove { marketInitNotified -= value; }
        }

        /// <summary>
        /// Raised with the endpoint (or host) of an auxiliary V2 session, one outside the core
        /// group, once it is online.
        /// </summary>
        public event Action<string> AuxiliaryRequestRouteAvailable;

        /// <summary>
        /// Online stock link: a V2 session online whose server group carries the stock market
        /// tags "16" and "32".
        /// </summary>
        public bool IsStockQuoteConnected => isRunning && SessionDispatcherV2.Sessions.Any(session =>
            session.IsOnline && session.CurrentDataServerGroup?.HasStandardTags() == true);

        /// <summary>
        /// Raises the event once for each online V2 session outside the active group. If there is
        /// no active group, IsSameServerGroup is false, so every online session is raised. The
        /// payload is the endpoint, then the group host, then the session tag.
        /// </summary>
        private void RaiseAuxiliaryRequestRoutes()
        {
            QuoteServer activeGroup = SelectActiveServerGroup();
            foreach (DataSessionV2 session in SessionDispatcherV2.OnlinedSessions)
            {
                if (!IsSameServerGroup(session.CurrentDataServerGroup, activeGroup))
                {
                    AuxiliaryRequestRouteAvailable?.Invoke(session.ConnectedEndPoint?.ToString() ?? session.CurrentDataServerGroup?.HostOrIp ?? session.TagString);
                }
            }
        }

        /// <summary>
        /// Needs both a running data center and the vice side online; GetQuoteHealth uses this as
        /// its first test.
        /// </summary>
        public bool IsQuoteConnected => isRunning && IsM_hqViceOnlined;

        /// <summary>
        /// Recounted on every read. GetQuoteHealth reads it once, but each log line reads it again
        /// and may see a different value.
        /// </summary>
        private int AdjunctOfflineSessionCount => CountAllOfflineSessions();

        public void CloseAllOnlineSession()
        {
            this.connectionController.CloseAllSessions();
        }

        /// <summary>
        /// Forwards to the controller, which returns its LoginResult for the given tag and
        /// endpoint.
        /// </summary>
        public async Task<LoginResult> ManuSwitchSession(string tag_string, IPEndPoint point)
        {
            return await this.connectionController.SwitchQuoteServerAsync(tag_string, point);
        }

        public Task StartCheckConectionOnline()
        {
            return connectionController.StartNetworkMonitor();
        }

        /// <summary>
        /// Logs the request, then raises ResumeRecovered only when IsCoreAvailable accepts the
        /// network and health pair. Otherwise it logs the refusal and returns false.
        /// </summary>
        public bool TryNotifyForegroundResumeRecovered(TimeSpan inactiveDuration)
        {
            bool localNetwork = NetworkInterface.GetIsNetworkAvailable();
            HealthState health = this.GetQuoteHealth();
            LogHelper.Quote.LogInfo($"QuoteCore foreground resume requested: inactiveMs={(long)inactiveDuration.TotalMilliseconds}, localNetwork={localNetwork}, health={health}, quoteConnected={IsQuoteConnected}");
            if (!IsCoreAvailable(localNetwork, health))
            {
                LogHelper.Quote.LogInfo($"QuoteCore foreground resume ignored: inactiveMs={(long)inactiveDuration.TotalMilliseconds}, localNetwork={localNetwork}, health={health}, quoteConnected={IsQuoteConnected}");
                return false;
            }

            this.RaiseResumeRecoveredEvent("main-window-foreground-resume", inactiveDuration, health, localNetwork);
            return true;
        }

        private async Task<bool> WaitForOnlineAsync(bool isConnected)
        {
            LogHelper.Quote.LogInfo("Connection watchdog starting after quote login success.");

            // The list passed to the monitor is its retry schedule; each WaitForNextRetryAsync
            // call below waits according to it.
            NetworkStatusMonitor monitor = new NetworkStatusMonitor([10000, 30000, 60000, 120000, 180000, 240000, 300000]);
            monitor.Start();

            try
            {
                // Runs until a reconnect succeeds or an exception ends the loop. While
                // auto-connect is stopped or the network is down, no action is taken and the loop
                // only waits.
                while (true)
                {
                    if (!IsStopAutoConnected)
                    {
                        if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
                        {
                            // Pending manual-disconnect state is cleared before health is read, on
                            // every pass with a live network.
                            this.ResolvePendingDisconnect();
                            HealthState health = GetQuoteHealth();
                            if (health == HealthState.CoreUnavailable)
                            {
                                LogHelper.Quote.LogInfo("Connection watchdog detected main quote core offline while local network is available, switching site.");
                                // A failed site switch waits once and then continues, skipping the
                                // wait at the bottom, so each pass waits only once.
                                bool switched = await connectionController.ConnectAsync();
                                if (switched)
                                {
                                    return true;
                                }

                                TimeSpan waited = await monitor.WaitForNextRetryAsync();
                                LogHelper.Quote.LogInfo($"Connection watchdog waiting {waited.TotalSeconds:F0}s before next reconnect attempt.");
                                continue;
                            }

                            if (health == HealthState.HealthObserve)
                            {
                                LogHelper.Quote.LogInfo("Connection watchdog detected degraded quote session set, reconnecting offline sessions.");
                                // This blocks the loop's thread for up to 10000 ms, and a timeout
                                // does not stop the recovery task. If the task faults, Wait
                                // throws, the catch below ends the watchdog and the method returns
                                // false.
                                bool finished = Task.Run(() => RecoverHealthStateAsync(false, health)).Wait(10000);
                                if (finished)
                                {
                                    LogHelper.Quote.LogInfo("Connection watchdog degraded reconnect finished.");
                                }
                                else
                                {
                                    LogHelper.Quote.LogInfo("Connection watchdog degraded reconnect runtime timed out.");
                                }

                                // Degraded recovery ends the watchdog only when the core link is
                                // still up afterwards; otherwise the loop continues.
                                if (IsQuoteConnected)
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    // A wait that lasts at least GapThreshold is treated as a resume. The
                    // isConnected argument is handed on as OnWatchdogResumed's localNetwork value.
                    TimeSpan gapElapsed = await monitor.WaitForNextRetryAsync();
                    if (gapElapsed >= monitor.GapThreshold)
                    {
                        this.OnWatchdogResumed(gapElapsed, isConnected);
                    }
                }
            }
            catch (Exception e)
            {
                LogHelper.Quote.LogError("连接的守护程序运行出现问题: " + e);
                return false;
            }
            finally
            {
                // The monitor is stopped on every exit path: success, failure and exception.
                monitor.Stop();
            }
        }

        /// <summary>
        /// Clears the pending manual-disconnect flag and raises the reconnect tip with the inverse
        /// of shouldShowTip, then resets shouldShowTip. If the flag is not set, nothing changes.
        /// </summary>
        private void ResolvePendingDisconnect()
        {
            if (!IsManualDisconnectedUnProcessed)
            {
                return;
            }

            LogHelper.Quote.LogInfo("Watchdog resolved pending manual disconnect state while quote health is all-healthy.");
            IsManualDisconnectedUnProcessed = false;
            this.RaiseReconnectTip(!shouldShowTip);
            shouldShowTip = false;
        }

        private void LogReconnectBatchSummary(int v2OfflineBefore, int v3OfflineBefore, TimeSpan elapsed, HealthState healthBefore)
        {
            // Stays silent when neither dispatcher had offline sessions before the batch. The
            // "after" counts are taken at the moment of logging.
            if (v2OfflineBefore <= 0 && v3OfflineBefore <= 0)
            {
                return;
            }

            int v2OfflineAfter = SessionDispatcherV2.OfflinedSessions.Count();
            int v3OfflineAfter = SessionDispatcherV3.OfflinedSessions.Count();
            HealthState healthAfter = GetQuoteHealth();
            LogHelper.Quote.LogInfo($"Reconnect batch summary: elapsedMs={(long)elapsed.TotalMilliseconds}, healthBefore={healthBefore}, healthAfter={healthAfter}, adjunctOfflineAfter={AdjunctOfflineSessionCount}, v2OfflineBefore={v2OfflineBefore}, v2OfflineAfter={v2OfflineAfter}, v3OfflineBefore={v3OfflineBefore}, v3OfflineAfter={v3OfflineAfter}, quoteConnected={IsQuoteConnected}, shouldShowTip={shouldShowTip}");
        }

        private void OnWatchdogResumed(TimeSpan gap, bool localNetwork)
        {
            HealthState health = GetQuoteHealth();
            LogHelper.Quote.LogInfo($"Connection watchdog resumed after gap: gapMs={(long)gap.TotalMilliseconds}, localNetwork={localNetwork}, health={health}, adjunctOffline={AdjunctOfflineSessionCount}, v2Offline={SessionDispatcherV2.OfflinedSessions.Count()}, v3Offline={SessionDispatcherV3.OfflinedSessions.Count()}");
            // The resume event fires only when IsCoreAvailable accepts this network flag and
            // health; otherwise the gap is only logged.
            if (IsCoreAvailable(localNetwork, health))
            {
                this.RaiseResumeRecoveredEvent("watchdog-resume-gap", gap, health, localNetwork);
                return;
            }

            LogHelper.Quote.LogInfo($"Connection watchdog resume gap skipped ResumeRecovered: gapMs={(long)gap.TotalMilliseconds}, localNetwork={localNetwork}, health={health}, quoteConnected={IsQuoteConnected}");
        }

        /// <summary>
        /// Logs the offline V3 sessions in again; errors are logged and never passed up.
        /// </summary>
        private async Task ReconnectAsync(bool enabled)
        {
            try
            {
                // Passes false to OfflineSessions. The enabled argument is not used here.
                await OfflineSessions(false);
            }
            catch (Exception e)
            {
                LogHelper.Quote.LogError("连接的守护程序运行出现问题: " + e);
            }
        }

        /// <summary>
        /// Sorts the connection into three states: no core link gives CoreUnavailable, and no
        /// adjunct offline sessions gives Stopped, which the watchdog leaves alone. Any offline
        /// session gives HealthObserve: connected with two offline V2 sessions and one offline V3
        /// session makes 3.
        /// </summary>
        private HealthState GetQuoteHealth()
        {
            if (!IsQuoteConnected)
            {
                return HealthState.CoreUnavailable;
            }

            if (AdjunctOfflineSessionCount <= 0)
            {
                return HealthState.Stopped;
            }

            return HealthState.HealthObserve;
        }

        private int CountAllOfflineSessions()
        {
            // Adds the CountOfflinedSessions result to the number of offline V3 sessions.
            return CountOfflinedSessions() + SessionDispatcherV3.OfflinedSessions.Count();
        }
    }
}
