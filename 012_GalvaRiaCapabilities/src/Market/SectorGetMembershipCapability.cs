/*
 * Answers which sectors or industries a single contract belongs to. ExecuteAsync first resolves
 * keyword, code and market to one security through ISecurityResolverPort. It then asks
 * ISectorQueryPort for that security's memberships and returns each one as a taxonomy and name
 * pair. A failed resolution or an empty membership list ends in a failure result; otherwise the
 * metadata expires five minutes after it was observed.
 */
namespace GalvaRia.Capabilities.Market;

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 读取单个合约归属的板块或行业标签的能力：期货合约给出行业分类，股票给出所属行业/概念/地域等板块。
/// 它解决的是"这个合约属于哪些板块"，而不是板块的成分合约清单——后者是 <c>sector_get_constituents</c>。
/// </summary>
public sealed class SectorGetMembershipCapability : ClientCapabilityBase<SectorGetMembershipCapabilityRequest>
{
    /// <summary>
    /// Evidence lifetime in milliseconds: 300,000 ms is five minutes, added to observedAtMs to give
    /// ExpiresAtMs.
    /// </summary>
    private const long MembershipEvidenceLifetimeMs = 300_000;

    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly ISectorQueryPort _sectorQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "sector_get_membership",
        DisplayName: "读取合约所属板块/行业",
        Category: "sector",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "返回单个合约归属的板块与行业标签，期货合约给出行业分类，股票给出所属行业/概念/地域等板块。优先传 keyword；仅在确知合约代码和市场时才传 code + market。它不返回板块成分也不返回行情。",
        Examples: ["螺纹钢属于哪个板块", "这只股票在哪些概念里", "当前合约的行业分类是什么"],
        OutputSchema: """{"type":"object","properties":{"resolvedCode":{"type":"string"},"sectors":{"type":"array"}}}""",
        true);

    public SectorGetMembershipCapability(
        ISecurityResolverPort securityResolverPort,
        ISectorQueryPort sectorQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _sectorQueryPort = sectorQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        SectorGetMembershipCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
                cancellationToken)
            .ConfigureAwait(false);
        // Resolution must both succeed and yield a usable security. The resolver's own error code
        // and message are passed on when present, with generic fallbacks otherwise.
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到可查询的目标合约");
        }

        var security = resolved.Security;
        var memberships = await _sectorQueryPort.GetMembershipAsync(security, cancellationToken).ConfigureAwait(false);
        // An empty membership list is reported as sector_not_found rather than as an Ok result
        // with no sectors.
        if (memberships.Count == 0)
        {
            return CapabilityResult.Fail("sector_not_found", $"未查询到 {security.Code} 的板块或行业归属");
        }

        var sectors = memberships
            .Select(item => new
            {
                taxonomy = item.Taxonomy,
                name = item.Name
            })
            .ToArray();

        var observedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        // The summary text joins only the names, while the payload keeps the taxonomy beside each
        // name, so one name under two taxonomies can still be told apart. ScopeId is copied from
        // the resolver result. ReturnedCount and TotalCount are both the full list length because
        // no paging is applied.
        return CapabilityResult.Ok(
            $"{security.Code} 所属板块/行业：{string.Join("、", memberships.Select(item => item.Name))}",
            new
            {
                resolvedCode = security.Code.ToString(),
                market = security.Market.ToString(),
                sectors
            },
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "sector.membership",
                ScopeId = resolved.ScopeId,
                ObservedAtMs = observedAtMs,
                Source = "origin_query",
                Freshness = "fresh",
                Coverage = "complete",
                ReturnedCount = (ulong)sectors.Length,
                TotalCount = (ulong)sectors.Length,
                SourceId = "galvaria.sector",
                ProvenanceKind = "licensed_aggregator",
                ExpiresAtMs = observedAtMs + MembershipEvidenceLifetimeMs
            });
    }
}
