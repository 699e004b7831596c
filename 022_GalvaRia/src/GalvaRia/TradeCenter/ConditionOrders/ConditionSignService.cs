/*
 * Two services check condition orders before they are placed. ConditionSignService decides whether
 * the logged-in user has signed the condition-order agreement for a scene, using in-memory flags,
 * a local state store and the server status. When the user has not signed, it shows the risk
 * questionnaire, submits the answer and binds the session, all behind one semaphore.
 * ConditionSwitchService fetches the remote condition configuration, picks the item that matches
 * the client's company and counter, resolves its gateway addresses, and records per account
 * whether condition orders and each condition type are enabled; the Support queries read those
 * records without locking.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Util;

namespace GalvaRia.TradeCenter.ConditionOrders
{
    /// <list type="number">
    /// <item>
    /// 委托前的条件单签约前置：按委托场景判定签约状态，未签约时弹出风险测评并签约、绑定。
    /// </item>
    /// </list>
    public sealed class ConditionSignService : IConditionSignService
    {
        private readonly IConditionSignGateway _gateway;

        private readonly IConditionSignStateStore? _stateStore;

        private readonly IConditionSignPrompt? _prompt;

        // 串行化签约流程，避免对同一用户重复发起状态查询或弹窗。
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Cached result for the ConditionOrder scene; _signedCondition serves every other scene.
        /// Both are cleared whenever the login user id changes.
        /// </summary>
        private volatile bool _signed;

        private volatile bool _signedCondition;

        /// <summary>
        /// User id that the two flags belong to; it is compared ordinally with the gateway's
        /// current user id before each check.
        /// </summary>
        private string _cachedUserId = string.Empty;

        /// <summary>
        /// The public constructor builds the default gateway from the authentication service; the
        /// internal one accepts any gateway implementation.
        /// </summary>
        public ConditionSignService(IAuthenticationService? authenticationService, IConditionSignStateStore? stateStore, IConditionSignPrompt? prompt)
            : this(new ConditionSignGateway(authenticationService), stateStore, prompt)
        {
        }

        internal ConditionSignService(IConditionSignGateway gateway, IConditionSignStateStore? stateStore, IConditionSignPrompt? prompt)
        {
            _gateway = gateway;
            _stateStore = stateStore;
            _prompt = prompt;
        }

        /// <summary>
        /// 判定当前场景是否已签约，并在未签约时按服务端状态决定是否弹窗、签约。
        /// 返回统一结果而不是弹窗或 HTTP 细节。
        /// </summary>
        public async Task<ResultInfo> EnsureSignedAsync(ConditionSignScene scene, BrokerAccount? account)
        {
            // A null account fails with -1 before any cache or server work.
            if (account == null)
                return new ResultInfo(-1, "账户信息缺失，无法确认签约状态");

            // 登录用户变化视作身份变化，避免跨会话沿用上一次成功的签约结论。
            EnsureCacheBelongsToCurrentUser();

            // Fast path that skips the semaphore: once a scene is cached as signed, later orders
            // succeed at once.
            if (IsSignedInCache(scene))
                return new ResultInfo();

            // 签约流程未完成前让并发的其它委托先等着，不会对同一用户重复发起状态查询或弹窗。
            await _gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // Checked again after the gate is acquired: a caller that waited while another
                // caller finished signing finds the flag set and returns without a second query or
                // dialog.
                if (IsSignedInCache(scene))
                    return new ResultInfo();
                return await EnsureSignedCoreAsync(scene, account).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An exception from any step, including the gateway or the prompt, is recorded and
                // turned into a generic -1, so the order gets a result instead of an exception.
                GalvaRia.Logging.APMException.AddTradeExceptionAndLocal(ex, "ConditionSignService.EnsureSignedAsync", string.Empty);
                return new ResultInfo(-1, "签约流程异常，请稍后重试");
            }
            finally
            {
                // Released in finally, so an exception or an early return never leaves later
                // orders waiting on the gate.
                _gate.Release();
            }
        }

        /// <summary>
        /// 清空进程内签约缓存。
        /// </summary>
        public void ResetCache()
        {
            // The local state store is not cleared, so a store that already records signing still
            // lets orders through after a reset.
            _signed = false;
            _signedCondition = false;
            _cachedUserId = string.Empty;
        }

        private void EnsureCacheBelongsToCurrentUser()
        {
            // If the id changes, for example from "A" to "B", both flags drop to false and B's
            // next order checks the server again.
            var currentUserId = _gateway?.CurrentUserId ?? string.Empty;
            if (string.Equals(_cachedUserId, currentUserId, StringComparison.Ordinal))
                return;
            _signed = false;
            _signedCondition = false;
            _cachedUserId = currentUserId;
        }

        /// <summary>
        /// 本机已记录签约或取不到柜台对外编号时直接放行；状态查询失败返回错误；未签约时弹窗签约。
        /// </summary>
        private async Task<ResultInfo> EnsureSignedCoreAsync(ConditionSignScene scene, BrokerAccount account)
        {
            // 本机已记录签约则跳过远端查询。
            if (_stateStore?.IsCondiOrderSigned ?? false)
                return new ResultInfo();

            // A store hit above returns success without setting the in-memory flags, so each such
            // call still takes the gate and reads the store again.
            var user = _gateway.ResolveUser(account);
            // When no external codes can be resolved, signing is skipped and the order proceeds.
            if (user == null)
            {
                LogHelper.Trade.LogInfo("条件单签约跳过：未取到柜台对外编号");
                return new ResultInfo();
            }

            var status = await _gateway.GetStatusAsync(user).ConfigureAwait(false);
            // A failed call, an error result, or a success without a payload all stop the order.
            // The code falls back to -1 when ErrorNo is 0 or missing, so a success code with no
            // payload still reads as a failure, and an empty message is replaced with a generic
            // one.
            if (status == null || status.IsError || status.Data == null)
                return new ResultInfo(status?.ErrorNo is 0 or null ? -1 : status.ErrorNo, string.IsNullOrEmpty(status?.ErrorMsg) ? "查询签约状态失败" : status.ErrorMsg);

            // The server state overwrites both flags, so one query covers both scenes; if the
            // current scene is already signed, no dialog is shown.
            _signed = status.Data.Sign;
            _signedCondition = status.Data.SignCondition;

            if (IsSignedInCache(scene))
                return new ResultInfo();

            // The server status is passed along so SignAsync can decide whether binding is still
            // needed.
            var signResult = await SignAsync(user, status.Data).ConfigureAwait(false);
            if (signResult.IsError)
                return signResult;
            // Only a sign that fully succeeds, including the bind when one is needed, is recorded
            // locally, so later checks skip the server.
            _stateStore?.MarkCondiOrderSigned();
            return new ResultInfo();
        }

        /// <summary>
        /// 弹窗响应与签约、绑定请求的收敛在此完成，调用方只看到签约结果而不含弹窗文案与题目来源。
        /// </summary>
        private async Task<ResultInfo> SignAsync(ConditionSignUser user, ConditionSignStatus status)
        {
            // With no registered prompt, no answer can be obtained, so signing fails instead of
            // submitting without one.
            if (_prompt == null)
            {
                LogHelper.Trade.LogInfo("条件单签约失败：未注册风险测评弹窗");
                return new ResultInfo(-1, "问卷测评异常，请联系客服！");
            }
            // 问卷地址按客户端版本解析。
            var questionUrl = HttpEndpoints.Resolve(UrlType.UrlConditionRiskAgreement, ApplicationHelper.GetExeVersion());
            // The answer is read only when the outcome is neither Canceled nor Failed.
            var (result, answer) = await _prompt.RequestAsync(questionUrl).ConfigureAwait(false);
            switch (result)
            {
                case ConditionSignPromptResult.Canceled:
                    // A distinct -10 code marks a dialog closed by the user, separate from the -1
                    // failures.
                    return new ResultInfo(-10, "关闭签约弹窗");
                case ConditionSignPromptResult.Failed:
                    // 问卷题目无法获取时无法作答签约:保守不签，让该次委托以错误结束，绝不自行生成或用空串签约。
                    return new ResultInfo(-1, "问卷测评异常，请联系客服！");
            }
            // Any other outcome falls through here and submits the answer and interval from the
            // questionnaire.
            var signed = await _gateway.SignAsync(user, answer.Answer, answer.IntervalTime).ConfigureAwait(false);
            // A server error result is returned as is, so its code and message reach the caller; a
            // null result becomes a fixed -1.
            if (signed == null || signed.IsError)
                return signed ?? new ResultInfo(-1, "请求用户签约接口失败");
            // 状态接口返回的 userid 为签约当次绑定的登录会话用户号；与当前会话一致且已绑定时无需再绑定。
            if (!status.Bind || !string.Equals(status.UserId, user.UserId, StringComparison.Ordinal))
            {
                // Example: the status says Bind = true with userid "A" but the session user is
                // "B", so the bind runs; Bind = true with userid "B" skips it.
                var bound = await _gateway.BindAsync(user).ConfigureAwait(false);
                if (bound == null || bound.IsError)
                    return bound ?? new ResultInfo(-1, "请求用户绑定接口失败");
            }
            // Both scenes are marked signed after a successful sign, whichever scene started the
            // flow.
            _signed = true;
            _signedCondition = true;
            return new ResultInfo();
        }

        /// <summary>
        /// ConditionOrder reads _signed and every other scene reads _signedCondition; these mirror
        /// the server's sign and signCondition fields.
        /// </summary>
        private bool IsSignedInCache(ConditionSignScene scene)
            => scene == ConditionSignScene.ConditionOrder ? _signed : _signedCondition;
    }

    /// <list type="number">
    /// <item>
    /// 开关真值集中实现。委托路径上的集合读取都是 ConcurrentDictionary 的无锁读取，
    /// 配置刷新不阻塞委托。
    /// </item>
    /// <item>
    /// 远端条件项按 company_id+qs_id+wt_id 匹配客户端当前公司+柜台，且要求 can_stop 开放。
    /// can_condition/can_stop 为 1 对全体开放，2 仅对内部用户开放，其他值视为关闭。
    /// </item>
    /// </list>
    public sealed partial class ConditionSwitchService : IConditionSwitchService
    {
        private const int SwitchOpenForAll = 1;

        private const int SwitchOpenForInnerUser = 2;

        private readonly IAuthenticationService? _authenticationService;

        /// <summary>
        /// IPv4 pattern that decides whether a gateway host is used directly or needs a DNS lookup.
        /// </summary>
        [GeneratedRegex(@"((?:(?:25[0-5]|2[0-4]\d|((1\d{2})|([1-9]?\d)))\.){3}(?:25[0-5]|2[0-4]\d|((1\d{2})|([1-9]?\d))))", RegexOptions.Compiled)]
        private static partial Regex Ipv4Pattern { get; }

        /// <summary>
        /// 支持条件单的账户集合；刷新与委托线程并发读写安全。
        /// </summary>
        private readonly ConcurrentDictionary<BrokerAccount, byte> _supportCondiOrderAccounts = new ConcurrentDictionary<BrokerAccount, byte>();

        /// <summary>
        /// Per-account condition types parsed from condition_type; each successful refresh replaces
        /// the whole array, so a reader sees either the old array or the new one.
        /// </summary>
        private readonly ConcurrentDictionary<BrokerAccount, ConditionEntry[]> _conditionEntries = new ConcurrentDictionary<BrokerAccount, ConditionEntry[]>();

        public ConditionSwitchService(IAuthenticationService authenticationService)
        {
            _authenticationService = authenticationService;
        }

        /// <summary>
        /// 拉取条件单配置，按公司+柜台匹配并解析条件网关地址；任何异常按不支持处理。
        /// </summary>
        public async Task<ResultInfo<List<string>>> SupportCondition(
            string companyId,
            Counter? counter,
            BrokerAccount? account)
        {
            // A missing company id, counter or account is reported as unsupported without fetching
            // anything.
            if (string.IsNullOrEmpty(companyId) || counter == null || account == null)
                return new ResultInfo<List<string>>(-1, "不支持条件单", null);
            List<ConditionItem>? items;
            try
            {
                // Any exception from the fetch is turned into the unsupported result below instead
                // of being thrown.
                items = await FuturesWebDataHelper.GetFuturesDataAsync<List<ConditionItem>?>(HttpEndpoints.Resolve(UrlType.UrlGetConditionSDKSupport), FuturesDataType.CONDITION, true).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.APMException.AddTradeExceptionAndLocal(ex, "ConditionSwitchService.SupportCondition", string.Empty);
                return new ResultInfo<List<string>>(-1, "不支持条件单", null);
            }
            if (items == null || items.Count == 0)
            {
                LogHelper.Trade.LogInfo("条件单配置为空，按不支持处理");
                return new ResultInfo<List<string>>(-1, "不支持条件单", null);
            }

            // Only the first item that matches company, both counter codes and an open can_stop is
            // used; no match means this counter has no condition support.
            var matched = MatchCounter(items, companyId, counter);
            if (matched == null)
                return new ResultInfo<List<string>>(-1, "该期货柜台不支持条件单", null);

            try
            {
                // Addresses are resolved before switches are applied, so a malformed or
                // unresolvable address leaves the account's earlier switch state unchanged and
                // returns a configuration error.
                var addresses = await ResolveGatewayAddressesAsync(matched.gateway_address).ConfigureAwait(false);
                    ApplySwitches(matched, account);
                // The address list is empty when gateway_address is blank, and that still counts
                // as success.
                return new ResultInfo<List<string>>(0, "OK", addresses);
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.APMException.AddTradeExceptionAndLocal(ex, "ConditionSwitchService.SupportCondition.Address", string.Empty);
                return new ResultInfo<List<string>>(-1, "云条件单配置错误", null);
            }
        }

        /// <summary>
        /// Membership in the account set is the whole answer; an account that was never refreshed,
        /// or was removed, reads as unsupported.
        /// </summary>
        public bool SupportCondiOrder(BrokerAccount? account)
            => account != null && _supportCondiOrderAccounts.ContainsKey(account);

        /// <summary>
        /// 账户级止损入口：can_stop 已在匹配柜台时校验，这里等同于条件单开关。
        /// </summary>
        public bool CanUseStopOrder(BrokerAccount? account)
            => SupportCondiOrder(account);

        public bool SupportReverseCondiOrder(BrokerAccount? account)
            => HasEntry(account, ConditionEntry.Reverse);

        public bool SupportReposition(BrokerAccount? account)
            => HasEntry(account, ConditionEntry.Reposition);

        public bool SupportOption(BrokerAccount? account)
            => HasEntry(account, ConditionEntry.Option);

        public bool SupportSerialOption(BrokerAccount? account)
            => HasEntry(account, ConditionEntry.SerialOption);

        public bool SupportMaFutures(BrokerAccount? account)
            => HasEntry(account, ConditionEntry.MaFuture);

        public bool SupportAutoStop(BrokerAccount? account)
            => HasEntry(account, ConditionEntry.AutoStop);

        /// <summary>
        /// 条件单通用创建资格，按品种类型调用具体 SupportXxx；对合约不可用时返回 false。
        /// </summary>
        public bool SupportCreate(BrokerAccount? account, ICodeF code)
        {
            // Missing or bad input and stock codes are never eligible.
            if (account == null || code == null || code.IsBad)
                return false;

            if (code.ProductClass == ProductClass.Stock)
                return false;

            // Example: a serial option needs both the option entry and the serial-option entry,
            // while an ordinary futures contract needs only the general switch at the end.
            if (code.ProductClass == ProductClass.Option)
            {
                if (!SupportOption(account))
                    return false;
                if (code.IsSerial() && !SupportSerialOption(account))
                    return false;
            }

            if (code.ProductClass == ProductClass.Futures && code.IsMaFutures() && !SupportMaFutures(account))
                return false;

            // Every path that passes the type checks still needs the account's general
            // condition-order switch.
            return SupportCondiOrder(account);
        }

        /// <summary>
        /// Returns a copied snapshot of the keys, so callers can iterate while refreshes change the
        /// set.
        /// </summary>
        public IReadOnlyList<BrokerAccount> GetSupportCondiOrders()
            => _supportCondiOrderAccounts.Keys.ToArray();

        public void RemoveAccount(BrokerAccount? account)
        {
            if (account == null)
                return;
            // Clears both maps, so the account reads as unsupported for every query.
            _supportCondiOrderAccounts.TryRemove(account, out _);
            _conditionEntries.TryRemove(account, out _);
        }

        private ConditionItem? MatchCounter(List<ConditionItem> items, string companyId, Counter counter)
        {
            foreach (var item in items)
            {
                // Null items, and items with a blank qs_id or wt_id, can never match and are
                // skipped.
                if (item == null || string.IsNullOrEmpty(item.qs_id) || string.IsNullOrEmpty(item.wt_id))
                    continue;
                if (!string.Equals(companyId, item.company_id, StringComparison.Ordinal))
                    continue;
                // The counter's external codes must equal qs_id and wt_id exactly (ordinal,
                // case-sensitive).
                if (!string.Equals(counter.OutCompanyID, item.qs_id, StringComparison.Ordinal)
                    || !string.Equals(counter.OutCounterID, item.wt_id, StringComparison.Ordinal))
                    continue;
                // can_condition is not checked here; ApplySwitches uses it later to set the
                // account's general switch.
                if (IsSwitchOpen(item.can_stop))
                    return item;
            }
            return null;
        }

        /// <summary>
        /// 域名解析异常向上抛出由调用方收敛为不支持,故不在此处吞。
        /// </summary>
        private static async Task<List<string>> ResolveGatewayAddressesAsync(string? gatewayAddress)
        {
            var addresses = new List<string>();
            // Blank input gives an empty list, not an error.
            if (string.IsNullOrWhiteSpace(gatewayAddress))
                return addresses;

            foreach (var raw in gatewayAddress.Trim().Split(','))
            {
                var entry = raw.Trim();
                if (entry.Length == 0)
                    continue;

                // The last colon separates host from port; for example, "host:9000" gives host
                // "host" and port "9000".
                var separator = entry.LastIndexOf(':');
                // A missing colon or empty host (separator <= 0) and an empty port both throw; the
                // message hides the host.
                if (separator <= 0 || separator == entry.Length - 1)
                    throw new FormatException($"条件网关地址格式非法: {MaskAddress(entry)}");

                var host = entry.Substring(0, separator);
                var port = entry.Substring(separator + 1);
                // An entry whose host matches the IPv4 pattern is kept unchanged, with its port.
                if (Ipv4Pattern.IsMatch(host))
                {
                    addresses.Add(entry);
                    continue;
                }

                // Any other host is looked up through DNS, and each returned address gets the
                // original port text appended, so one name can add several entries; an empty
                // lookup throws.
                var resolved = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
                if (resolved == null || resolved.Length == 0)
                    throw new FormatException($"条件网关域名解析失败: {MaskAddress(entry)}");
                foreach (var ip in resolved)
                    addresses.Add($"{ip}:{port}");
            }
            return addresses;
        }

        private void ApplySwitches(ConditionItem item, BrokerAccount account)
        {
            // An open can_condition adds the account to the supported set and anything else
            // removes it, so a refresh can also turn support off.
            if (IsSwitchOpen(item.can_condition))
                _supportCondiOrderAccounts[account] = 0;
            else
                _supportCondiOrderAccounts.TryRemove(account, out _);
            // Condition types are replaced whatever can_condition says, so the type queries can
            // return true while the general switch is off.
            _conditionEntries[account] = ParseConditionEntries(item.condition_type);
        }

        /// <summary>De-duplicates the service's numbers while preserving service order.</summary>
        private static ConditionEntry[] ParseConditionEntries(string? conditionType)
        {
            if (string.IsNullOrWhiteSpace(conditionType))
                return Array.Empty<ConditionEntry>();

            var values = new List<ConditionEntry>();
            foreach (var token in conditionType.Trim().Split(','))
            {
                // Non-numeric tokens and numbers that are not ConditionEntry values are dropped;
                // for " 2, 2 ,x" the result holds entry 2 once, provided 2 is a defined value.
                if (!int.TryParse(token.Trim(), out var number))
                    continue;
                if (!Enum.IsDefined(typeof(ConditionEntry), number))
                    continue;
                var entry = (ConditionEntry)number;
                if (!values.Contains(entry))
                    values.Add(entry);
            }
            return values.ToArray();
        }

        /// <summary>
        /// 账户的条件类型清单含 Unknown 时视为全部开放，否则按清单判断。
        /// </summary>
        private bool HasEntry(BrokerAccount? account, ConditionEntry entry)
        {
            // An account with no parsed entries (never refreshed, or removed) supports no
            // condition type.
            if (account == null || !_conditionEntries.TryGetValue(account, out var entries))
                return false;
            // An All entry opens every type without listing each one.
            if (Array.IndexOf(entries, ConditionEntry.All) >= 0)
                return true;
            return Array.IndexOf(entries, entry) >= 0;
        }

        /// <summary>
        /// 1 为全体用户开放；2 仅对内部用户开放；其他值视为关闭。
        /// </summary>
        private bool IsSwitchOpen(int switchValue)
        {
            if (switchValue == SwitchOpenForAll)
                return true;
            // Value 2 depends on the logged-in user being an inner user; with no authentication
            // service, it reads as closed.
            if (switchValue == SwitchOpenForInnerUser)
                return _authenticationService?.isInnerUser ?? false;
            return false;
        }

        private static string MaskAddress(string? address)
        {
            if (string.IsNullOrEmpty(address))
                return string.Empty;
            var separator = address.LastIndexOf(':');
            // Only the port survives: "host:9000" becomes "***:9000", and text without a colon
            // becomes "***".
            return separator >= 0 ? "***:" + address.Substring(separator + 1) : "***";
        }
    }
}
