/*
 * Runs a read-only futures capability that returns an exchange's member ranking of volume, long
 * and short positions for one resolved contract. ExecuteAsync runs its steps in a fixed order. It
 * validates the optional trade date first, so bad input fails before any lookup. It then resolves
 * the security and fetches the ranking envelope from the member-position port. An "unavailable"
 * envelope becomes a failure that still carries the envelope. Any other status is returned with
 * evidence metadata derived from the envelope's exchange, status, source URL and detail rows.
 */
namespace GalvaRia.Capabilities.Futures;


using System.Globalization;

using GalvaRia.Model;

using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 暴露交易所官方商品期货公司持仓排名 / 龙虎榜。只读取三组独立排名序列，不生成研究结论。
/// </summary>
public sealed class GetFuturesMemberPositionRankingCapability : ClientCapabilityBase<GetFuturesMemberPositionRankingCapabilityRequest>
{
    /// <summary>
    /// Describes the envelope returned as result data. Its status enum of complete, partial and
    /// unavailable is the set that ExecuteAsync branches on.
    /// </summary>
    private const string OutputSchema =
        """
        {
          "type": "object",
          "properties": {
            "security": { "type": "object" },
            "asOf": { "type": "string" },
            "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
            "source": { "type": "string" },
            "summary": {
              "type": "object",
              "properties": {
                "tradeDate": { "type": "string" },
                "exchange": { "type": "string" },
                "contract": { "type": "string" },
                "productName": { "type": ["string", "null"] },
                "returnedRankCount": { "type": "integer" },
                "sourceUrl": { "type": "string" }
              }
            },
            "details": {
              "type": "array",
              "items": {
                "type": "object",
                "properties": {
                  "rank": { "type": "integer" },
                  "volumeMember": { "type": ["string", "null"] },
                  "volume": { "type": ["integer", "null"] },
                  "volumeChange": { "type": ["integer", "null"] },
                  "longMember": { "type": ["string", "null"] },
                  "longPosition": { "type": ["integer", "null"] },
                  "longPositionChange": { "type": ["integer", "null"] },
                  "shortMember": { "type": ["string", "null"] },
                  "shortPosition": { "type": ["integer", "null"] },
                  "shortPositionChange": { "type": ["integer", "null"] }
                }
              }
            },
            "missingFields": { "type": "array", "items": { "type": "string" } },
            "warnings": { "type": "array", "items": { "type": "string" } }
          }
        }
        """;

    /// <summary>
    /// Both ports are set once by the constructor and used by every ExecuteAsync call.
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IFuturesMemberPositionPort _memberPositionPort;

    /// <summary>能力头部；始终为 ephemeral，显式日期为空表示读取最新交易日。</summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        "futures_get_member_position_ranking",
        "期货公司持仓龙虎榜",
        "futures",
        CapabilityRisk.ReadOnly,
        false,
        "读取明确商品期货合约在交易所官方公布的会员成交量、买持仓量和卖持仓量前 20 排名及日增减。" +
        "三组排名是独立序列，缺失不解释为零。目前稳定覆盖上期所和郑商所。",
        [
            "查看沪铜主力最新期货公司多空持仓龙虎榜",
            "查询 TA609 在 2026-08-25 的会员持仓排名",
        ],
        OutputSchema);

    public GetFuturesMemberPositionRankingCapability(
        ISecurityResolverPort securityResolverPort,
        IFuturesMemberPositionPort memberPositionPort)
    {
        _securityResolverPort = securityResolverPort;
        _memberPositionPort = memberPositionPort;
    }

    public override async Task<CapabilityResult> ExecuteAsync(
        GetFuturesMemberPositionRankingCapabilityRequest request, CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // A blank trade date passes with a null value and reaches the port as null. Only a
        // non-blank value in neither format fails here.
        if (!TryParseTradeDate(request.TradeDate, out var tradeDate))
        {
            return CapabilityResult.Fail(
                "invalid_trade_date", "tradeDate 必须是 yyyy-MM-dd 或 yyyyMMdd");
        }

        // Uses the static resolver of ListFuturesFundamentalDatasetsCapability, so keyword, code
        // and market resolve the same way there as here. resolved.ScopeId later feeds the
        // metadata.
        var resolved = await ListFuturesFundamentalDatasetsCapability.ResolveAsync(
            _securityResolverPort,
            request.Keyword,
            request.Code,
            request.Market,
            cancellationToken).ConfigureAwait(false);
        // A failed resolution or a null or bad security both end here. The code and message fall
        // back to defaults when the resolver leaves them null.
        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            return CapabilityResult.Fail(
                resolved.ErrorCode ?? "security_not_found",
                resolved.Message ?? "没有找到国内商品期货目标");
        }

        var envelope = await _memberPositionPort.GetRankingAsync(
            resolved.Security,
            tradeDate,
            request.MaxRanks,
            cancellationToken).ConfigureAwait(false);
        // This is an exact string match. A "partial" envelope does not fail; it is returned with
        // partial coverage.
        if (envelope.Status == "unavailable")
        {
            // The first warning becomes the failure message. With no warnings, or a null first
            // warning, the default text is used.
            var message = (envelope.Warnings.Count > 0 ?
                envelope.Warnings[0] :
                null) ?? "会员持仓排名暂不可用";
            return CapabilityResult.Fail(
                "member_position_ranking_unavailable",
                message,
                envelope);
        }
        // Coverage is "complete" only when the status is exactly "complete", and "partial" for
        // anything else. SourceId has entries for SHFE and CZCE and a generic id for other
        // exchanges. ReturnedCount and TotalCount are both the detail row count, so the metadata
        // never reports rows beyond those returned.
        return CapabilityResult.Ok("", envelope, new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            SourceId = envelope.Summary.Exchange switch
            {
                "SHFE" => "shfe.daily-member-ranking",
                "CZCE" => "czce.daily-member-ranking",
                _ => "official-futures-exchange.member-ranking",
            },
            ProvenanceKind = "official_document",
            StateKind = "commodity.member_position_ranking",
            ScopeId = resolved.ScopeId,
            ObservedAtMs = envelope.AsOf.ToUnixTimeMilliseconds(),
            Source = "origin_query",
            Freshness = "unknown",
            Coverage = envelope.Status == "complete" ? "complete" : "partial",
            SourceUri = FuturesMarketStructureMetadata.ToEvidenceSourceUri(
                envelope.Summary.SourceUrl),
            SourceRevision = envelope.Summary.TradeDate,
            ReturnedCount = (ulong)envelope.Details.Count,
            TotalCount = (ulong)envelope.Details.Count,
        });
    }

    /// <summary>
    /// Returns true with a null date for null or whitespace input. Otherwise it trims the value and
    /// parses it with the invariant culture against either format, so a padded yyyyMMdd value is
    /// accepted. A slash-separated value returns false and leaves the date null.
    /// </summary>
    internal static bool TryParseTradeDate(string? value, out DateOnly? tradeDate)
    {
        tradeDate = null;
        if (string.IsNullOrWhiteSpace(value)) return true;
        string[] formats = ["yyyy-MM-dd", "yyyyMMdd"];
        if (!DateOnly.TryParseExact(
                value.Trim(),
                formats,
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var parsed))
        {
            return false;
        }
        tradeDate = parsed;
        return true;
    }
}
