/*
 * Resolves a contract, fetches one page of related news for it, and reshapes the news envelope
 * into a result with paging information and context metadata. The resolver step gates the news
 * query. A news status of "unavailable" ends in a failure that still carries the envelope. On
 * success, the page summary drives truncation, continuation and the next page number. The envelope
 * status and the truncation flag together set the completeness labels on both the result and the
 * metadata.
 */
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;
using ModelSecurity = GalvaRia.Model.Security;

namespace GalvaRia.Capabilities;

public sealed class GetRelatedNewsCapability : ClientCapabilityBase<GetRelatedNewsCapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly INewsQueryPort _newsQueryPort;

    public override CapabilityDescriptor Descriptor { get; } = OptionAndNewsDescriptors.RelatedNews;

    public GetRelatedNewsCapability(ISecurityResolverPort securityResolverPort, INewsQueryPort newsQueryPort)
    {
        _securityResolverPort = securityResolverPort;
        _newsQueryPort = newsQueryPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(GetRelatedNewsCapabilityRequest request, CapabilityExecutionContext context, CancellationToken cancellationToken = default)
    {
        var resolved = await _securityResolverPort.ResolveAsync(
            new SecurityResolveRequest(request.Keyword, request.Code, request.Market), cancellationToken).ConfigureAwait(false);
        if (!resolved.Success || ModelSecurity.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到资讯对应合约");
        }

        var envelope = await _newsQueryPort.GetRelatedAsync(resolved.Security, request.Page, request.PageSize, cancellationToken).ConfigureAwait(false);
        if (envelope.Status == "unavailable")
        {
            return CapabilityResult.Fail("related_news_unavailable", envelope.Warnings.Count > 0 ? envelope.Warnings[0] : "相关资讯不可用", envelope);
        }

        var observedAt = envelope.AsOf.ToUnixTimeMilliseconds();
        // A next page is offered only when the summary says more can load: page 3 with CanLoadMore
        // gives 4, otherwise null. TotalCount is not set, and Truncated and the single "next_page"
        // continuation token follow the same flag.
        var nextPage = envelope.Summary.CanLoadMore ? envelope.Summary.Page + 1 : (int?)null;
        var collection = new CapabilityCollectionInfo(
            TotalCount: null,
            ReturnedCount: envelope.Details.Count,
            Truncated: envelope.Summary.CanLoadMore,
            Continuation: envelope.Summary.CanLoadMore ? ["next_page"] : System.Array.Empty<string>(),
            Page: envelope.Summary.Page,
            PageSize: envelope.Summary.PageSize,
            NextPage: nextPage);
        // The result is reported as "partial" when the page has more to load or the envelope
        // status is anything other than "complete".
        var result = new RelatedNewsCapabilityResult(
            envelope.Security,
            envelope.AsOf,
            envelope.Summary.CanLoadMore || envelope.Status != "complete" ? "partial" : "complete",
            envelope.Source,
            envelope.Summary,
            collection,
            envelope.Details,
            envelope.MissingFields,
            envelope.Warnings);
        // Coverage applies the same rule through collection.Truncated, which equals CanLoadMore.
        // ObservedAtMs is the envelope's AsOf converted to Unix milliseconds.
        return CapabilityResult.Ok("已获取相关资讯", result, new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "news.related",
            ScopeId = resolved.ScopeId,
            ObservedAtMs = observedAt,
            Source = "origin_query",
            Freshness = "fresh",
            Coverage = envelope.Status == "complete" && !collection.Truncated ? "complete" : "partial",
            ReturnedCount = (ulong)collection.ReturnedCount,
        });
    }
}
