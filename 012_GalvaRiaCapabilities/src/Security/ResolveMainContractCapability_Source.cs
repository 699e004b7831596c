/*
 * Resolves either a keyword or an explicit code and market pair to the current main futures
 * contract and returns its canonical identifiers. The input is validated first. The security
 * resolver port then finds a candidate security, and the main-contract resolver port maps that
 * candidate to its main contract. The result carries the main contract's code and market alongside
 * the candidate's original ones. Its context metadata is stamped with the observation time and
 * expires one minute later.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Security;
using Security = GalvaRia.Model.Security;

public sealed class ResolveMainContractCapabilityRequest
{
    [Description("品种或合约关键词；必须完整保留用户给出的地域、交易所或品种限定，例如沪铜传沪铜、国际铜传国际铜，不能都简写为铜；去掉‘主力’即可；与 code/market 二选一")]
    public string? Keyword { get; set; }

    [Description("可选合约代码；需与 market 一起传")]
    public string? Code { get; set; }

    [Description("可选市场代码；需与 code 一起传")]
    public string? Market { get; set; }
}

/// <summary>
/// Serialized with camelCase JSON names. SourceCode and SourceMarket hold the candidate security
/// the input resolved to before it was mapped to its main contract.
/// </summary>
public sealed record ResolveMainContractCapabilityResult
(
    [property: JsonPropertyName("code")] string Code,
    [property: JsonPropertyName("market")] string Market,
    [property: JsonPropertyName("assetClass")] string AssetClass,
    [property: JsonPropertyName("isMainContract")] bool IsMainContract,
    [property: JsonPropertyName("securityId")] string SecurityId,
    [property: JsonPropertyName("scopeId")] string ScopeId,
    [property: JsonPropertyName("sourceCode")] string SourceCode,
    [property: JsonPropertyName("sourceMarket")] string SourceMarket
);

public sealed class ResolveMainContractCapability(
    ISecurityResolverPort securityResolverPort,
    IMainContractResolverPort mainContractResolverPort
) : ClientCapabilityBase<ResolveMainContractCapabilityRequest>
{
    /// <summary>
    /// Read-only and needs no confirmation; the evidence part advertises futures on CN and HK and
    /// the same state kind that the result metadata reports.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "security_resolve_main_contract",
        DisplayName: "解析主力合约",
        Category: "security",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        ExposureKind: CapabilityExposureKind.AtomicTool,
        Description: "将品种或明确合约解析为当前真实主力合约，返回后续行情工具可绑定的 canonical code/market；keyword 必须保留用户给出的地域、交易所或品种限定（沪铜不能简写为铜）；不修改当前合约、不读取账户，也不替代行情读取。",
        Examples: ["解析燃油主力", "把 fu2609 转成当前主力合约"],
        OutputSchema: """
{"type":"object","properties":{"code":{"type":"string"},"market":{"type":"string"},"assetClass":{"type":"string"},"isMainContract":{"type":"boolean"},"securityId":{"type":"string"},"scopeId":{"type":"string"}}}
""",
        Evidence: new EvidenceCapabilityDescriptor(
            StateKinds: ["security.main_contract"],
            PossibleSourceGrades: ["aggregated"],
            PossibleCoverages: ["complete"],
            SupportedMarkets: ["CN", "HK"],
            SupportedInstrumentTypes: ["future"]));

    public override async Task<CapabilityResult> ExecuteAsync(
        ResolveMainContractCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        if (!TryValidateInput(request, out var validationMessage))
            return CapabilityResult.Fail("main_contract_input_invalid", validationMessage);

        // Keyword, code and market are forwarded as given, since validation has already ensured
        // that only one of the two input forms is set.
        var candidate = await securityResolverPort.ResolveAsync(new SecurityResolveRequest(
            request.Keyword,
            request.Code,
            request.Market,
            false), cancellationToken).ConfigureAwait(false);
        // Uses a generic error code and message when the resolver fails without supplying its own.
        if (!candidate.Success || Security.IsNullOrBad(candidate.Security))
            return CapabilityResult.Fail(candidate.ErrorCode ?? "security_not_found", candidate.Message ?? "没有找到可解析的合约");

        var main = await mainContractResolverPort.ResolveMainSecurityAsync(candidate.Security, cancellationToken).ConfigureAwait(false);
        // A missing or bad main contract gets its own error code, so callers can tell it apart
        // from the candidate not being found.
        if (main is null || Security.IsNullOrBad(main))
            return CapabilityResult.Fail("main_contract_not_found", "没有找到该品种对应的当前主力合约");

        var code = main.Code.ToString();
        var market = main.Market.ToString();
        // The asset class is fixed to "future" here and in the result. A null security ID or scope
        // is thrown as an internal error instead of being returned as a failed result.
        var securityId = CapabilitySecurityIds.FromResolved(market, "future", code)
            ?? throw new InvalidOperationException("主力合约无法构造 canonical security ID。");
        var scopeId = CapabilityScopeIds.Instrument(securityId)
            ?? throw new InvalidOperationException("主力合约无法构造 canonical scope。");
        // One timestamp feeds both ObservedAtMs and ExpiresAtMs, so the metadata is valid for
        // exactly 60,000 ms; for example, observed at 1000 it expires at 61000.
        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        return CapabilityResult.Ok(
            $"已解析当前主力合约 {code}",
            new ResolveMainContractCapabilityResult(
                code,
                market,
                "future",
                true,
                securityId,
                scopeId,
                candidate.Security.Code.ToString(),
                candidate.Security.Market.ToString()),
            new CapabilityContextMetadata
            {
                StateKind = "security.main_contract",
                ScopeId = scopeId,
                ObservedAtMs = observedAtMs,
                Source = "origin_query",
                Freshness = "fresh",
                Coverage = "complete",
                ReturnedCount = 1,
                TotalCount = 1,
                SourceId = "galvaria.security-resolver",
                ProvenanceKind = "canonical_security_resolver",
                ExpiresAtMs = observedAtMs + 60_000,
            });
    }

    /// <summary>
    /// Accepts exactly one of two forms: a keyword alone, or code and market together.
    /// Whitespace-only values count as absent, and the message is null only on success.
    /// </summary>
    private static bool TryValidateInput(
        ResolveMainContractCapabilityRequest request,
        out string? message)
    {
        var hasKeyword = !string.IsNullOrWhiteSpace(request.Keyword);
        var hasCode = !string.IsNullOrWhiteSpace(request.Code);
        var hasMarket = !string.IsNullOrWhiteSpace(request.Market);

        // Checked first, so a lone code or a lone market gets the pairing message even when no
        // keyword is given.
        if (hasCode != hasMarket)
        {
            message = "code 和 market 必须同时提供";
            return false;
        }

        if (!hasKeyword && !hasCode)
        {
            message = "需要提供 keyword，或同时提供 code 和 market";
            return false;
        }

        // After the first check hasCode equals hasMarket, so this rejects a keyword combined with
        // a full code and market pair.
        if (hasKeyword && (hasCode || hasMarket))
        {
            message = "keyword 与 code/market 不能混用";
            return false;
        }

        message = null;
        return true;
    }
}
