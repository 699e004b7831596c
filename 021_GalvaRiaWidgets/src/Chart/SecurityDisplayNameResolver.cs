/*
 * Picks a readable name for a charted security by walking a fallback chain: the contract's Chinese
 * name, the security database, the code database, Code_F's rule-based Chinese name, and finally
 * the raw code. Two synchronous resolvers take either a Code_F or a Security, and an async method
 * asks the quote service for live security_name values. Every candidate goes through
 * IsUsableDisplayName, which rejects blank names and names equal to a code string. A lookup that
 * merely echoes the code therefore falls through to the next source. No state is kept; every
 * lookup reads static managers or the located quote service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;

namespace GalvaRia.Widgets.Chart;

/// <summary>
/// 证券显示名优先中文：合约中文优先，其次品种信息，再退到代码/合约号。
/// </summary>
internal static class SecurityDisplayNameResolver
{
    /// <summary>
    /// 解析 Code_F 对应合约的最佳显示名。
    /// 优先级：期权品种中文名 + 月份 → 证券库名称 → 代码库名称 → Code_F.GetChineseName → 显示代码
    /// </summary>
    internal static string ResolveContractDisplayName(Code_F code)
    {
        // Falling back to InstrumentId and then an empty string keeps displayCode non-null for the
        // comparisons and prefix extraction below.
        var displayCode = code.DisplayCode ?? code.InstrumentId ?? string.Empty;

        var varietyName = ResolveVarietyName(code, displayCode);
        var timeStr = code.GetTimeStr();
        // Only options return the variety name plus the time string. For other product classes the
        // variety name is computed but never used.
        if (code.ProductClass == ProductClass.Option && !string.IsNullOrWhiteSpace(varietyName))
        {
            return varietyName + timeStr;
        }

        // 从证券库按代码与交易所查
        var securityName = CodeDBManager.GetCodeModel(code.InstrumentId, code.Exchange)?.Name ?? string.Empty;
        // InstrumentId goes into the params array and may be null; a null entry simply never
        // equals a non-blank name.
        if (IsUsableDisplayName(securityName, displayCode, code.InstrumentId))
        {
            return securityName;
        }

        var modelByContractCode = CodeDBManager.GetCodeModelByCode(code.InstrumentId)?.Name ?? string.Empty;
        if (IsUsableDisplayName(modelByContractCode, displayCode, code.InstrumentId))
        {
            return modelByContractCode;
        }

        var chineseName = code.GetChineseName();
        // If even the rule-based name is blank or equals a code, the display code itself is
        // returned.
        if (!IsUsableDisplayName(chineseName, displayCode, code.InstrumentId))
        {
            return displayCode;
        }

        return chineseName;
    }

    /// <summary>
    /// 解析品种名。
    /// 优先级：①Code_F.GetVarietyChineseName()；②displayCode 前导字母 → VarietyManager.VarietyInfos 中的名称
    /// </summary>
    private static string ResolveVarietyName(Code_F code, string displayCode)
    {
        var raw = code.GetVarietyChineseName();
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        // fallback: 从 displayCode 前导字母查品种信息表
        var prefix = ExtractLeadingLetters(displayCode);
        // Tries the prefix as extracted, then in lower and upper case, so keys of either case are
        // found. An empty prefix looks up the empty key three times.
        foreach (var key in new[] { prefix, prefix.ToLowerInvariant(), prefix.ToUpperInvariant() })
        {
            if (VarietyManager.VarietyInfos.TryGetValue(key, out var info) && !string.IsNullOrWhiteSpace(info.Name))
            {
                return info.Name;
            }
        }

        return string.Empty;
    }

    private static string ExtractLeadingLetters(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Counts letters from the start of the string. For "ab2405" the loop stops at i=2 and
        // returns "ab"; a value that starts with a digit gives empty.
        var i = 0;
        while (i < value.Length && char.IsLetter(value[i])) i++;
        return i > 0 ? value[..i] : string.Empty;
    }

    /// <summary>
    /// 解析 Security 的最佳显示名。
    /// 优先级：合约中文（ContractInfos） → 证券库 → 代码库 → Code_F.GetChineseName → 合约号。
    /// </summary>
    internal static string ResolveSecurityDisplayName(Security security)
    {
        var code = security.Code.ToString();
        // This Code_F is built from the same code and market and is only used by the rule-based
        // step at the end.
        var codeF = new Code_F(code, security.Market);

        // 1. 合约中文 — 按 Code、Symbol 或 DisplayCode 查合约
        var contract = ResolveContractInfoName(code, security.Market.ToString());
        if (IsUsableDisplayName(contract, code))
        {
            return contract;
        }

        // 2. 证券库
        var securityName = CodeDBManager.GetSecurityName(code, security.Market);
        if (IsUsableDisplayName(securityName, code))
        {
            return securityName;
        }

        // 3. 代码库
        var modelByContract = CodeDBManager.GetCodeModelByCode(code)?.Name ?? string.Empty;
        if (IsUsableDisplayName(modelByContract, code))
        {
            return modelByContract;
        }

        // 4. Code_F 规则兜底
        var chinese = codeF.GetChineseName();
        if (!IsUsableDisplayName(chinese, code))
        {
            return code;
        }

        return chinese;
    }

    /// <summary>
    /// 向行情服务器请求 security_name 字段，
    /// 并返回 Security → 显示名的字典（用于即时刷新 UI）。
    /// </summary>
    internal static async Task<Dictionary<Security, string>> QueryRealtimeNamesAsync(IReadOnlyList<Security> securities)
    {
        var result = new Dictionary<Security, string>();
        // An empty input list, a missing quote service, or a null response all return an empty
        // dictionary, never null.
        if (securities.Count == 0)
        {
            return result;
        }

        var core = ServiceLocator.GetService<IQuoteDataCore>();
        if (core == null)
        {
            return result;
        }

        var response = await core.RequestRealtimeV2(securities, new[] { QuoteFields.security_name });
        if (response?.data == null)
        {
            return result;
        }

        foreach (var (security, fields) in response.data)
        {
            // Entries without a security_name field are skipped before any conversion.
            if (!fields.TryGetValue(QuoteFields.security_name, out _))
            {
                continue;
            }

            var converted = FieldTextConverter.Convert(security, QuoteFields.security_name, fields, FieldValueFormat.text);
            // Only names that differ from the code are stored. A security missing from the result
            // keeps whatever name the caller already shows.
            if (IsUsableDisplayName(converted, security.Code.ToString()))
            {
                result[security] = converted;
            }
        }

        return result;
    }

    private static string ResolveContractInfoName(string code, string marketCode)
    {
        // Takes the first contract whose Code, Symbol or DisplayCode matches the code, ignoring
        // case and market.
        var info = QuerySupport.ContractInfosFromQuotes.FirstOrDefault(contract =>
            string.Equals(contract.Code, code, StringComparison.OrdinalIgnoreCase)
            || string.Equals(contract.Symbol, code, StringComparison.OrdinalIgnoreCase)
            || string.Equals(contract.DisplayCode, code, StringComparison.OrdinalIgnoreCase));
        if (info == null)
        {
            return string.Empty;
        }

        // If both market codes are known and differ, a second search takes the first code-matching
        // entry whose ContractName differs from all of its own codes. This search also ignores
        // market. Otherwise the first match's ContractName is used.
        return !string.IsNullOrWhiteSpace(marketCode) && !string.IsNullOrWhiteSpace(info.MarketCode)
            && !string.Equals(info.MarketCode, marketCode, StringComparison.OrdinalIgnoreCase)
            ? QuerySupport.ContractInfosFromQuotes.FirstOrDefault(item =>
                (string.Equals(item.Code, code, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.Symbol, code, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.DisplayCode, code, StringComparison.OrdinalIgnoreCase))
                && IsUsableDisplayName(item.ContractName, code, item.Code, item.Symbol, item.DisplayCode))?.ContractName ?? string.Empty
            : info.ContractName ?? string.Empty;
    }

    private static bool IsUsableDisplayName(string? name, params string[] invalidValues)
    {
        // Comparison ignores case, so a name like "AB2405" is rejected when the code is "ab2405".
        return !string.IsNullOrWhiteSpace(name) && !invalidValues.Any(value => string.Equals(name, value, StringComparison.OrdinalIgnoreCase));
    }
}
