/*
 * Decides, for each broker account, whether futures condition orders are available and which
 * condition-order types are enabled, based on a remote configuration list. SupportCondition is the
 * entry point. It downloads the configuration, picks the entry that matches the broker and counter
 * IDs, and resolves that entry's gateway addresses. Only after those steps succeed does it write
 * the account into two concurrent caches. The Support* and CanUseStopOrder queries read only those
 * caches, so they return false for an account until SupportCondition has succeeded for it, and
 * again after RemoveAccount.
 */
using GalvaRia.Trade.Abstractions;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.ServiceBase.FuturesWeb;
using GalvaRia.Http;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using ConditionEntry = GalvaRia.Model.Models.ConditionEntry;
using UrlType = GalvaRia.Http.UrlType;

namespace GalvaRia.TradeCenter.ConditionOrders;

/// <summary>
/// 期货条件单支持与地址状态服务实现
/// </summary>
public sealed class ConditionSwitchService : IConditionSwitchService
{
    /// <summary>
    /// These are configuration switch values. IsUsableCounter treats 1 as on for everyone, 2 as on
    /// only when the session reports an inner user, and any other value as off.
    /// </summary>
    private const int SessionCacheOnly = 1;
    private const int SessionInnerCredentials = 2;

    /// <summary>
    /// 当前登录会话信息
    /// </summary>
    private readonly IAuthenticationService authenticationService;

    /// <summary>
    /// 支持条件单账户缓存
    /// </summary>
    private readonly ConcurrentDictionary<BrokerAccount, byte> supportCondicode = new();

    /// <summary>
    /// 账户条件单类型缓存
    /// </summary>
    private readonly ConcurrentDictionary<BrokerAccount, ConditionEntry[]> conditionEntryCache = new();

    /// <summary>
    /// IPv4 地址匹配
    /// </summary>
    private static readonly Regex IpAddressRegex = new Regex("((?:(?:25[0-5]|2[0-4]\\d|((1\\d{2})|([1-9]?\\d)))\\.){3}(?:25[0-5]|2[0-4]\\d|((1\\d{2})|([1-9]?\\d))))", RegexOptions.Compiled);

    /// <summary>
    /// 初始化 <see cref="ConditionSwitchService"/> 实例
    /// </summary>
    /// <param name="authenticationService">当前登录会话信息</param>
    public ConditionSwitchService(IAuthenticationService authenticationService)
    {
        // This may be null. IsUsableCounter then treats switch value 2 as off.
        this.authenticationService = authenticationService;
    }
    /// <summary>
    /// 查询期货条件下单支持状态及云条件单地址
    /// </summary>
    /// <param name="companyId">券商编号</param>
    /// <param name="counter">柜台配置</param>
    /// <param name="account">券商账户</param>
    /// <returns>操作结果</returns>
    public async Task<ResultInfo<List<string>>> SupportCondition(string companyId, Counter counter, BrokerAccount account)
    {
        // Any missing input fails with the same result as an unsupported counter, and the
        // account's cached state is neither written nor removed.
        if (string.IsNullOrEmpty(companyId) || counter == null || account == null)
        {
            return new ResultInfo<List<string>>(-1, "不支持条件单", null);
        }

        List<ConditionItem> configs;
        try
        {
            // The configuration list is fetched on every call. A download or parse exception is
            // logged and reported as unsupported instead of being propagated.
            configs = await FuturesWebDataHelper.GetFuturesDataAsync<List<ConditionItem>>(HttpEndpoints.Resolve(UrlType.FuturesConditionItems), FuturesDataType.Condition, true).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "ConditionSwitchService.SupportCondition", "");
            return new ResultInfo<List<string>>(-1, "不支持条件单", null);
        }

        // An empty configuration is reported as unsupported but leaves any existing cache entries
        // for the account unchanged.
        if (configs == null || configs.Count == 0)
        {
            LogHelper.Trade.LogInfo("条件单配置为空，按不支持处理");
            return new ResultInfo<List<string>>(-1, "不支持条件单", null);
        }

        // A null result means no entry both matches the three IDs and has a usable can_stop
        // switch.
        ConditionItem matchedCounter = FindMatchedCounter(configs, companyId, counter);
        if (matchedCounter == null)
        {
            return new ResultInfo<List<string>>(-1, "该期货柜台不支持条件单", null);
        }

        try
        {
            // Addresses are resolved before ApplyCounterState. A malformed or unresolvable gateway
            // therefore throws here, the account's caches stay untouched, and the result code is
            // -1. A blank gateway_address yields an empty list with code 0.
            List<string> cloudAddresses = await TryParse(matchedCounter.gateway_address).ConfigureAwait(false);
            ApplyCounterState(matchedCounter, account);
            return new ResultInfo<List<string>>(0, "OK", cloudAddresses);
        }
        catch (Exception ex)
        {
            APMException.AddTradeExceptionAndLocal(ex, "ConditionSwitchService.SupportCondition.Address", "");
            return new ResultInfo<List<string>>(-1, "云条件单配置错误", null);
        }
    }

    /// <summary>
    /// 是否支持条件单
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持条件单</returns>
    public bool SupportCondiOrder(BrokerAccount account)
    {
        // The presence of the key is the whole flag, and the stored byte value is never read.
        return account != null && supportCondicode.ContainsKey(account);
    }

    /// <summary>
    /// 是否具备止损单下单能力
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否具备止损单下单能力</returns>
    public bool CanUseStopOrder(BrokerAccount account)
    {
        // Stop-order capability uses exactly the same flag as general condition-order support.
        return SupportCondiOrder(account);
    }

    /// <summary>
    /// 是否支持条件-反向条件单
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持反向条件单</returns>
    public bool SupportReverseCondiOrder(BrokerAccount account)
    {
        // The per-type checks read only conditionEntryCache. ApplyCounterState fills that cache
        // even when can_condition is off, so these checks can return true while SupportCondiOrder
        // returns false.
        return HasConditionEntry(account, ConditionEntry.ReverseCreateX);
    }

    /// <summary>
    /// 是否支持条件-订立移仓单
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持移仓条件单</returns>
    public bool SupportReposition(BrokerAccount account)
    {
        return HasConditionEntry(account, ConditionEntry.SettlementDate);
    }

    /// <summary>
    /// 是否支持条件-期权
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持期权条件单</returns>
    public bool SupportOption(BrokerAccount account)
    {
        return HasConditionEntry(account, ConditionEntry.OptionLpdCreate);
    }

    /// <summary>
    /// 是否支持条件-系列合约组合期权
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持系列合约期权条件单</returns>
    public bool SupportSerialOption(BrokerAccount account)
    {
        return HasConditionEntry(account, ConditionEntry.OptionGroupCreate);
    }

    /// <summary>
    /// 是否支持业管产品条件单
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持业管产品条件单</returns>
    public bool SupportMaFutures(BrokerAccount account)
    {
        return HasConditionEntry(account, ConditionEntry.ManagMentCreateX);
    }

    /// <summary>
    /// 是否支持自动止损条件单
    /// </summary>
    /// <param name="account">账户</param>
    /// <returns>是否支持自动止损条件单</returns>
    public bool SupportAutoStop(BrokerAccount account)
    {
        return HasConditionEntry(account, ConditionEntry.Stepwise);
    }

    /// <summary>
    /// 判断账户是否允许下指定合约的条件单
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="code">合约对象</param>
    /// <returns>是否允许下条件单</returns>
    public bool SupportCreate(BrokerAccount account, ICodeF code)
    {
        // Rejections run first, and any code that survives them must still pass SupportCondiOrder
        // at the end.
        if (
            account == null
            || code == null
            || code.IsBad
        )
        {
            return false;
        }

        if (code.ProductClass == ProductClass.Forward)
        {
            return false;
        }
        // An option needs option support. A serial option additionally needs serial-option
        // support, so both flags must be present.
        if (code.ProductClass == ProductClass.Option)
        {
            if (!SupportOption(account))
            {
                return false;
            }

            if (code.IsSerial() && !SupportSerialOption(account))
            {
                return false;
            }
        }

        // Only futures flagged by IsMaFutures need the extra product check. Other product classes
        // fall straight through to the general flag.
        if (code.ProductClass == ProductClass.Future && code.IsMaFutures() && !SupportMaFutures(account))
        {
            return false;
        }

        return SupportCondiOrder(account);
    }

    /// <summary>
    /// 获取支持条件单的账户列表
    /// </summary>
    /// <returns>支持条件单的账户列表</returns>
    public IReadOnlyList<BrokerAccount> GetSupportCondiOrders()
    {
        // This returns a snapshot array, so later cache changes do not alter the caller's list.
        return supportCondicode.Keys.ToArray();
    }

    /// <summary>
    /// 清理账户缓存
    /// </summary>
    /// <param name="account">账户</param>
    public void RemoveAccount(BrokerAccount account)
    {
        if (account == null)
        {
            return;
        }

        // Both caches are cleared, so every Support* query returns false for this account until
        // SupportCondition runs again.
        supportCondicode.TryRemove(account, out _);
        conditionEntryCache.TryRemove(account, out _);
    }

    /// <summary>
    /// 查找匹配当前券商和柜台的条件配置
    /// </summary>
    /// <param name="configs">条件单配置列表</param>
    /// <param name="companyId">券商编号</param>
    /// <param name="counter">柜台配置</param>
    /// <returns>匹配的条件配置项</returns>
    private ConditionItem FindMatchedCounter(List<ConditionItem> configs, string companyId, Counter counter)
    {
        // The first config that passes every test wins. An entry whose IDs match but whose
        // can_stop switch is off does not end the search, so a later duplicate with an open switch
        // can still match.
        foreach (ConditionItem config in configs)
        {
            if (config == null)
            {
                continue;
            }

            // Entries missing either counter identifier are skipped. All comparisons are ordinal,
            // so IDs that differ only in letter case never match.
            if (string.IsNullOrEmpty(config.qs_id) || string.IsNullOrEmpty(config.wt_id))
            {
                continue;
            }

            if (!string.Equals(companyId, config.company_id, StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals(counter.OutCompanyID, config.qs_id, StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals(counter.OutCounterID, config.wt_id, StringComparison.Ordinal))
            {
                continue;
            }
            if (IsUsableCounter(config.can_stop))
            {
                return config;
            }
        }

        return null;
    }

    /// <summary>
    /// 按云端标准地址格式 IP:端口 解析网关地址
    /// </summary>
    /// <param name="gatewayAddress">gateway_address 字符串</param>
    /// <returns>解析后的 IP:端口 地址列表</returns>
    private static async Task<List<string>> TryParse(string gatewayAddress)
    {
        List<string> gateways = new List<string>();
        if (string.IsNullOrWhiteSpace(gatewayAddress))
        {
            return gateways;
        }

        string[] addresses = gatewayAddress.Trim().Split(',');
        foreach (string item in addresses)
        {
            string address = item.Trim();
            if (address.Length == 0)
            {
                continue;
            }

            // Splitting at the last colon means "a:" (empty port) and ":80" (empty host) both
            // throw. The port text itself is never checked.
            int split = address.LastIndexOf(':');
            if (split <= 0 || split == address.Length - 1)
            {
                throw new FormatException("条件网关地址格式非法: " + MaskAddress(address));
            }

            string host = address.Substring(0, split);
            string port = address.Substring(split + 1);
            // A host matching the IPv4 pattern is added unchanged, without a DNS lookup.
            if (IpAddressRegex.IsMatch(host))
            {
                gateways.Add(address);
                continue;
            }

            // A lookup failure or an empty result throws out of this method. SupportCondition
            // catches it and reports a configuration error.
            IPAddress[] addressList = await Dns.GetHostAddressesAsync(host).ConfigureAwait(false);
            if (addressList == null || addressList.Length == 0)
            {
                throw new FormatException("条件网关域名解析失败: " + MaskAddress(address));
            }

            foreach (IPAddress ipAddress in addressList)
            {
                gateways.Add(ipAddress + ":" + port);
            }
        }

        return gateways;
    }
    /// <summary>
    /// Turns a matched config into cached state. The can_condition switch sets or clears the
    /// account's general flag, and the parsed condition_type list always replaces the account's
    /// cached entry types, even when the list parses to empty.
    /// </summary>
    private void ApplyCounterState(ConditionItem matchedCounter, BrokerAccount account)
    {
        if (IsUsableCounter(matchedCounter.can_condition))
        {
            supportCondicode[account] = 0;
        }
        else
        {
            supportCondicode.TryRemove(account, out _);
        }

        conditionEntryCache[account] = ParseConditionEntries(matchedCounter.condition_type);
    }

    /// <summary>
    /// 解析条件单类型列表
    /// </summary>
    /// <param name="conditionType">条件单类型字符串</param>
    /// <returns>条件单类型数组</returns>
    private static ConditionEntry[] ParseConditionEntries(string conditionType)
    {
        // A blank string yields an empty array, which makes every HasConditionEntry check false
        // for the account.
        if (string.IsNullOrWhiteSpace(conditionType))
        {
            return Array.Empty<ConditionEntry>();
        }

        List<ConditionEntry> entries = new List<ConditionEntry>();
        foreach (string value in conditionType.Trim().Split(','))
        {
            if (!int.TryParse(value.Trim(), out int raw))
            {
                continue;
            }

            // Numbers that ConditionEntry does not define are dropped silently.
            if (!Enum.IsDefined(typeof(ConditionEntry), raw))
            {
                continue;
            }

            ConditionEntry entry = (ConditionEntry)raw;
            // Duplicates are dropped while first-seen order is kept. For "a, 5, 5", the text a
            // fails parsing and only one 5 survives, provided ConditionEntry defines 5.
            if (!entries.Contains(entry))
            {
                entries.Add(entry);
            }
        }

        return entries.ToArray();
    }

    /// <summary>
    /// 检查账户是否支持指定条件单类型
    /// </summary>
    /// <param name="account">账户</param>
    /// <param name="entry">条件单类型</param>
    /// <returns>是否支持条件单</returns>
    private bool HasConditionEntry(BrokerAccount account, ConditionEntry entry)
    {
        if (
            account == null
            || !conditionEntryCache.TryGetValue(account, out ConditionEntry[] entries)
        )
        {
            return false;
        }

        // The requested type counts as supported when it appears in the cached array, or when the
        // array holds NoConditionSupport.
        if (
            Array.IndexOf(entries, ConditionEntry.NoConditionSupport) >= 0
            || Array.IndexOf(entries, entry) >= 0
        )
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// 判断云端开关是否开启（1 视为开启，2 仅对内部用户开启，其余视为关闭）
    /// </summary>
    /// <param name="raw">云端原始整数值</param>
    /// <returns>是否开启</returns>
    private bool IsUsableCounter(int raw)
    {
        if (raw == SessionCacheOnly)
        {
            return true;
        }

        if (raw == SessionInnerCredentials)
        {
            // Value 2 depends on the session at the moment of the call. Both FindMatchedCounter
            // and ApplyCounterState evaluate it during SupportCondition.
            return authenticationService?.isInnerUser ?? false;
        }

        return false;
    }

    /// <summary>
    /// 对日志中的敏感 IP 进行脱敏处理，仅保留端口
    /// </summary>
    /// <param name="address">原始地址字符串</param>
    /// <returns>脱敏后的地址字符串</returns>
    private static string MaskAddress(string address)
    {
        if (string.IsNullOrEmpty(address))
        {
            return string.Empty;
        }

        int split = address.LastIndexOf(':');
        if (split >= 0)
        {
            return "***:" + address.Substring(split + 1);
        }

        return "***";
    }
}
