/*
 * Validates which F10 sections a caller asked for, resolves the target security, and queries every
 * section concurrently through the F10 query port. A single section's envelope is returned as it
 * is; two or more envelopes are merged into one. An overall status of "unavailable" becomes a
 * failure that still carries the envelope. Any other status is returned as success, with context
 * metadata whose counts come from CountSectionFacts. The class holds no mutable state beyond its
 * two injected ports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.F10;

public sealed class GetStructuredF10Capability(
    ISecurityResolverPort securityResolverPort,
    IF10QueryPort f10QueryPort) : ClientCapabilityBase<GetStructuredF10CapabilityRequest>
{
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;
    private readonly IF10QueryPort _f10QueryPort = f10QueryPort;
    /// <summary>
    /// JSON schema published with the descriptor; its status enum lists the same three values that
    /// ExecuteAsync and MergeSectionResults compare against.
    /// </summary>
    private const string OutputSchema = """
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
        "assetClass": { "type": "string" },
        "requestedSection": { "type": "string" },
        "requestedSections": { "type": ["array", "null"], "items": { "type": "string" } },
        "targetName": { "type": ["string", "null"] },
        "availableSections": { "type": "array", "items": { "type": "string" } },
        "sectionCount": { "type": "integer" },
        "fieldCount": { "type": "integer" },
        "pageUrl": { "type": "string" }
      }
    },
    "details": {
      "type": "array",
      "items": {
        "type": "object",
        "properties": {
          "id": { "type": "string" },
          "name": { "type": "string" },
          "url": { "type": ["string", "null"] },
          "fields": {
            "type": "array",
            "items": {
              "type": "object",
              "properties": {
                "key": { "type": "string" },
                "label": { "type": "string" },
                "value": { "type": "string" },
                "unit": { "type": ["string", "null"] }
              }
            }
          },
          "records": {
            "type": ["array", "null"],
            "items": {
              "type": "object",
              "properties": {
                "id": { "type": "string" },
                "type": { "type": "string" },
                "label": { "type": "string" },
                "period": { "type": ["string", "null"] },
                "effectiveDate": { "type": ["string", "null"] },
                "fields": { "type": "array" }
              }
            }
          }
        }
      }
    },
    "missingFields": { "type": "array", "items": { "type": "string" } },
    "warnings": { "type": "array", "items": { "type": "string" } }
  }
}
""";

    public override CapabilityDescriptor Descriptor { get; } = new(
        "f10_get_structured",
        "结构化 F10",
        "f10",
        CapabilityRisk.ReadOnly,
        false,
        "读取一个明确股票、基金或期货目标的结构化 F10 字段、记录、栏目索引和来源页。股票 finance-periods 保留财务报告期，business-segments 保留最新期与上年同期的分业务收入/占比/同比/毛利率，valuation-comparables 保留来源定义的可比公司 PE_TTM/PB/市值，capital-actions 保留分红、解禁和股本变动日期；股票 position 保留多期机构持仓汇总；股票 worth 保留年度EPS与净利润预测汇总；基金 summary/company/scale/historynet/industry 保留基金概况、披露期份额与资产规模、页面窗口内历史净值及分期行业配置；期货字段来自 F10 JSON 接口。不读取 WebView DOM，不把原文交给模型自行解析，也不输出投资结论。外部 AI 调用必须显式提供 keyword，或同时提供 code 与 market。",
        ["查看贵州茅台的 F10", "查看螺纹钢主力合约的 F10 合约信息"],
        OutputSchema);

    public override async Task<CapabilityResult> ExecuteAsync(
        GetStructuredF10CapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // Section and Sections are mutually exclusive. The limit of six is checked on the raw
        // array before blanks are dropped, so seven entries fail even when some of them are blank.
        if (!string.IsNullOrWhiteSpace(request.Section) && request.Sections is { Length: > 0 })
            return CapabilityResult.Fail("invalid_f10_sections", "section 与 sections 不能同时提供");
        if (request.Sections is { Length: > 6 })
            return CapabilityResult.Fail("invalid_f10_sections", "sections 最多包含 6 个栏目");

        // When Sections is absent or empty this yields a one-element array, which holds null if
        // Section is also blank. That null is passed on to the query port as the section.
        string[] requestedSections = NormalizeRequestedSections(request);
        // Reached only when Sections had entries but every entry was blank or whitespace.
        if (requestedSections.Length == 0)
            return CapabilityResult.Fail("invalid_f10_sections", "sections 必须包含至少一个非空栏目，且最多 6 个");
        var resolved = await _securityResolverPort
            .ResolveAsync(new(request.Keyword, request.Code, request.Market, true), cancellationToken)
            .ConfigureAwait(false);
        // Falls back to a generic code and message when the resolver fails without supplying its
        // own.
        if (!resolved.Success || Model.Security.IsNullOrBad(resolved.Security))
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到股票、基金或期货目标");

        // Task.WhenAll keeps the input order, so sectionResults lines up with requestedSections. A
        // fault in any single query faults the whole await.
        var sectionResults = await Task.WhenAll(requestedSections
            .Select(section => _f10QueryPort.GetStructuredAsync(resolved.Security!, section, request.MaxItems, cancellationToken)))
            .ConfigureAwait(false);
        // A single result skips merging, so its summary keeps its own RequestedSection instead of
        // "multiple".
        QuoteDataEnvelope<F10Summary, F10SectionSnapshot> result = sectionResults.Length == 1
            ? sectionResults[0]
            : MergeSectionResults(sectionResults);

        // The first warning, if there is one, becomes the failure message, and the unavailable
        // envelope is still attached for the caller.
        if (result.Status == "unavailable")
            return CapabilityResult.Fail(
                "f10_unavailable",
                result.Warnings.Count > 0 ? result.Warnings[0] : "结构化 F10 暂不可用",
                result);

        // For merged results AsOf is the latest AsOf among the sections.
        var observedMs = result.AsOf.ToUnixTimeMilliseconds();
        return CapabilityResult.Ok(
            "已获取结构化 F10",
            result,
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "instrument.f10",
                ScopeId = resolved.ScopeId,
                ObservedAtMs = observedMs,
                Source = "origin_query",
                Freshness = "unknown",
                Coverage = result.Status == "complete" ? "complete" : "partial",
                ReturnedCount = (ulong)result.Details.Sum(CountSectionFacts),
                TotalCount = result.Status == "complete"
                    ? (ulong?)result.Details.Sum(CountSectionFacts)
                    : null
            });
    }

    private static string[] NormalizeRequestedSections(GetStructuredF10CapabilityRequest request)
    {
        // Without a sections array the single Section value is trimmed and used directly.
        if (request.Sections is not { Length: > 0 })
            return [string.IsNullOrWhiteSpace(request.Section) ? null! : request.Section.Trim()];

        // Blanks are dropped, entries are trimmed, and duplicates are removed case-insensitively,
        // keeping the first spelling. For example, ["Summary ", "summary", " "] becomes
        // ["Summary"].
        return request.Sections
            .Where(section => !string.IsNullOrWhiteSpace(section))
            .Select(section => section.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray()!;
    }

    /// <summary>
    /// Requires at least one result, because results[0] supplies the security, source, asset class
    /// and page URL for the merged envelope.
    /// </summary>
    private static QuoteDataEnvelope<F10Summary, F10SectionSnapshot> MergeSectionResults(
        IReadOnlyList<QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> results)
    {
        var first = results[0];
        var details = results.SelectMany(result => result.Details).ToArray();
        // A result whose RequestedSections is null contributes its single RequestedSection
        // instead.
        var requestedSections = results
            .SelectMany(result => result.Summary.RequestedSections ?? [result.Summary.RequestedSection])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var availableSections = results
            .SelectMany(result => result.Summary.AvailableSections)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Missing fields from an unavailable section are qualified with that section's name unless
        // they already carry it. For example, section "scale" with field "shares" gives
        // "scale.shares".
        var missingFields = results
            .SelectMany(result => result.MissingFields.Select(field =>
                result.Status == "unavailable" && !field.StartsWith(result.Summary.RequestedSection + ".", StringComparison.Ordinal)
                    ? result.Summary.RequestedSection + "." + field
                    : field))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Warnings from unavailable sections are prefixed in the same way, for example "scale:
        // <warning>". Exact duplicates across sections are removed.
        var warnings = results
            .SelectMany(result => result.Warnings.Select(warning =>
                result.Status == "unavailable"
                    ? result.Summary.RequestedSection + ": " + warning
                    : warning))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var allComplete = results.All(result => result.Status == "complete");
        // Despite its name, this is true when any result is complete or partial.
        var anyComplete = results.Any(result => result.Status != "unavailable");
        // Example: complete plus unavailable gives partial, and complete plus complete gives
        // complete. If every section is unavailable the merged status is unavailable, which
        // ExecuteAsync then reports as a failure.
        var status = allComplete ? "complete" : anyComplete ? "partial" : "unavailable";
        // The merged summary uses "multiple" as its requested section and takes the first non-null
        // target name in request order. Its section count is the total number of detail snapshots,
        // not the number of requested sections.
        var summary = new F10Summary(
            first.Summary.AssetClass,
            "multiple",
            results.Select(result => result.Summary.TargetName).FirstOrDefault(name => name is not null),
            availableSections,
            details.Length,
            details.Sum(CountSectionFacts),
            first.Summary.PageUrl,
            requestedSections);

        return new QuoteDataEnvelope<F10Summary, F10SectionSnapshot>(
            first.Security,
            results.Max(result => result.AsOf),
            status,
            first.Source,
            summary,
            details,
            missingFields,
            warnings);
    }

    /// <summary>
    /// Counts top-level fields plus the fields of every record. For example, 3 fields and two
    /// records of 4 fields each give 11. Null records add nothing.
    /// </summary>
    private static int CountSectionFacts(F10SectionSnapshot section) =>
        section.Fields.Count + (section.Records?.Sum(record => record.Fields.Count) ?? 0);
}
