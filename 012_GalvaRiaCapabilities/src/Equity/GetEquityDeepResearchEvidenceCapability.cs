/*
 * Collects structured research evidence for a single A-share company. It resolves the security
 * first, then starts ten F10 section reads, one monthly-candle read and one related-news read at
 * the same time. Each read has its own timeout and up to two attempts. The results are reshaped
 * into ten datasets in a fixed category order, where every leaf field carries a locator, period,
 * unit and source URL. Each dataset is then scored against a minimum observation count. These
 * scores roll up into an overall complete, partial or unavailable status, and an evidence receipt
 * id can optionally be issued over all leaf fields. Resolution must finish before any source read
 * starts, because every read needs the resolved security.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.Equity;
using Security = GalvaRia.Model.Security;

/// <summary>
/// 获取单只 A 股公司深度研究所需的结构化证据。
/// 该能力只负责取数和证据审计，不生成投资结论、评级或目标价格。
/// </summary>
public sealed class GetEquityDeepResearchEvidenceCapability
    : ClientCapabilityBase<GetEquityDeepResearchEvidenceCapabilityRequest>
{
    private const string SchemaVersion = "galvaria.equity_deep_research_evidence.v1";
    private const string ReceiptKind = "equity_deep_research";
    private const string SourceId = "galvaria-equity-deep-research";
    /// <summary>
    /// Passed as the field budget on every F10 section query, so all ten sections ask the port for
    /// the same size.
    /// </summary>
    private const int F10FieldBudget = 100;
    /// <summary>
    /// Turns requested years into a monthly bar count: for example, 10 full years request 120
    /// monthly bars.
    /// </summary>
    private const int MonthsPerYear = 12;
    /// <summary>
    /// Two attempts means a read is retried at most once, and only after a transient failure. Each
    /// attempt adds one entry to the attempts list.
    /// </summary>
    private const int MaxReadAttempts = 2;
    private const int RetryDelayMilliseconds = 200;

    /// <summary>
    /// Resolution gets a longer bound than each source attempt because every later query depends on
    /// it. A timeout here ends the whole call.
    /// </summary>
    private static readonly TimeSpan SecurityResolutionTimeout = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Applied to each attempt separately, so a read that times out twice can take about two
    /// timeouts plus the retry delay.
    /// </summary>
    private static readonly TimeSpan SourceAttemptTimeout = TimeSpan.FromSeconds(12);
    /// <summary>
    /// The public order of the datasets. ExecuteAsync builds its list in this exact order and
    /// throws if the two ever differ, so both must be changed together.
    /// </summary>
    private static readonly string[] CategoryOrder =
    [
        "instrument",
        "market_history",
        "long_term_financials",
        "latest_period",
        "business_segments",
        "valuation",
        "comparable_companies",
        "industry_drivers",
        "ownership_and_capital_actions",
        "primary_sources"
    ];
    /// <summary>
    /// One concurrent F10 query is started per entry. The same strings are the keys that
    /// BuildF10Dataset looks up, and CategoryForSection maps them to failure categories.
    /// </summary>
    private static readonly string[] F10Sections =
    [
        "summary",
        "company",
        "finance-periods",
        "business-segments",
        "worth",
        "valuation-comparables",
        "field",
        "holder",
        "position",
        "capital-actions"
    ];

    /// <summary>
    /// Ports injected through the constructor. Only the receipt port is used null-conditionally;
    /// the others are called directly.
    /// </summary>
    private readonly ISecurityResolverPort _securityResolverPort;
    private readonly IF10QueryPort _f10QueryPort;
    private readonly IMarketDataQueryPort _marketDataQueryPort;
    private readonly INewsQueryPort _newsQueryPort;
    private readonly IResearchEvidenceReceiptPort _evidenceReceiptPort;

    /// <summary>
    /// Public contract of the capability. Its OutputSchema fixes datasets and coverage at exactly
    /// ten items each, matching CategoryOrder and the list built in ExecuteAsync.
    /// </summary>
    public override CapabilityDescriptor Descriptor { get; } = new(
        Id: "equity_get_deep_research_evidence",
        DisplayName: "A 股深度研究证据集",
        Category: "equity-research",
        Risk: CapabilityRisk.ReadOnly,
        RequiresConfirmation: false,
        Description: "一次读取单只 A 股公司深度研究的结构化证据：标的身份、8 至 10 年财务、最新报告期、业务分部、长期行情、估值与可比公司、行业驱动、股东和资本动作及一手来源缺口。每个叶字段保留 locator、期间、单位和来源 URL；来源不足时返回 partial，不生成投资结论。",
        Examples:
        [
            "获取同花顺深度研究证据",
            "获取贵州茅台近十年财务和同业估值证据"
        ],
        OutputSchema: """
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["schemaVersion", "security", "canonicalSecurityId", "scopeId", "asOf", "status", "source", "requestedFullYears", "datasets", "coverage", "itemFailures", "attempts", "warnings"],
          "properties": {
            "schemaVersion": { "const": "galvaria.equity_deep_research_evidence.v1" },
            "security": { "type": "object" },
            "canonicalSecurityId": { "type": "string" },
            "scopeId": { "type": "string" },
            "asOf": { "type": "string" },
            "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
            "source": { "type": "string" },
            "requestedFullYears": { "type": "integer", "minimum": 8, "maximum": 10 },
            "datasets": {
              "type": "array",
              "minItems": 10,
              "maxItems": 10,
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["category", "status", "sourceGrade", "source", "asOf", "records", "warnings"],
                "properties": {
                  "category": { "type": "string" },
                  "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
                  "sourceGrade": { "type": "string" },
                  "source": { "type": "string" },
                  "asOf": { "type": "string" },
                  "records": {
                    "type": "array",
                    "items": {
                      "type": "object",
                      "additionalProperties": false,
                      "required": ["id", "type", "label", "period", "effectiveDate", "sourceUrl", "fields"],
                      "properties": {
                        "id": { "type": "string" },
                        "type": { "type": "string" },
                        "label": { "type": "string" },
                        "period": { "type": ["string", "null"] },
                        "effectiveDate": { "type": ["string", "null"] },
                        "sourceUrl": { "type": ["string", "null"] },
                        "fields": {
                          "type": "array",
                          "items": {
                            "type": "object",
                            "additionalProperties": false,
                            "required": ["locator", "key", "label", "value", "unit", "period", "effectiveDate", "sourceUrl"],
                            "properties": {
                              "locator": { "type": "string" },
                              "key": { "type": "string" },
                              "label": { "type": "string" },
                              "value": { "type": "string" },
                              "unit": { "type": ["string", "null"] },
                              "period": { "type": ["string", "null"] },
                              "effectiveDate": { "type": ["string", "null"] },
                              "sourceUrl": { "type": ["string", "null"] }
                            }
                          }
                        }
                      }
                    }
                  },
                  "warnings": { "type": "array", "items": { "type": "string" } }
                }
              }
            },
            "coverage": {
              "type": "array",
              "minItems": 10,
              "maxItems": 10,
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["category", "status", "periods", "units", "sourceRefs", "expectedMinimum", "returnedCount", "gaps"],
                "properties": {
                  "category": { "type": "string" },
                  "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
                  "periods": { "type": "array", "items": { "type": "string" } },
                  "units": { "type": "array", "items": { "type": "string" } },
                  "sourceRefs": { "type": "array", "items": { "type": "string" } },
                  "expectedMinimum": { "type": "integer", "minimum": 1 },
                  "returnedCount": { "type": "integer", "minimum": 0 },
                  "gaps": { "type": "array", "items": { "type": "string" } }
                }
              }
            },
            "itemFailures": {
              "type": "array",
              "maxItems": 12,
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["category", "code", "message", "retryable"],
                "properties": {
                  "category": { "type": "string" },
                  "code": { "type": "string" },
                  "message": { "type": "string" },
                  "retryable": { "type": "boolean" }
                }
              }
            },
            "attempts": {
              "type": "array",
              "maxItems": 22,
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["source", "operation", "attempt", "status", "retryable", "code"],
                "properties": {
                  "source": { "const": "galvaria" },
                  "operation": { "type": "string" },
                  "attempt": { "type": "integer", "minimum": 1, "maximum": 2 },
                  "status": { "type": "string", "enum": ["success", "failed"] },
                  "retryable": { "type": "boolean" },
                  "code": { "type": ["string", "null"] }
                }
              }
            },
            "warnings": { "type": "array", "items": { "type": "string" } },
            "sourceEvidenceId": { "type": "string" }
          }
        }
        """,
        RequiresExplicitSecurityTarget: true,
        DataSensitivity: CapabilityDataSensitivity.Public,
        ExposureKind: CapabilityExposureKind.AtomicTool,
        Evidence: new EvidenceCapabilityDescriptor(
            StateKinds: new[] { "equity.deep_research" },
            PossibleSourceGrades: new[] { "aggregated", "primary" },
            PossibleCoverages: new[] { "complete", "partial" },
            SupportedMarkets: new[] { "CN" },
            SupportedInstrumentTypes: new[] { "security" }));

    /// <summary>
    /// Stores the five ports as given. If the receipt port is null, IssueEvidenceId returns the
    /// "receipt not issued" warning instead of throwing.
    /// </summary>
    public GetEquityDeepResearchEvidenceCapability(
        ISecurityResolverPort securityResolverPort,
        IF10QueryPort f10QueryPort,
        IMarketDataQueryPort marketDataQueryPort,
        INewsQueryPort newsQueryPort,
        IResearchEvidenceReceiptPort evidenceReceiptPort)
    {
        _securityResolverPort = securityResolverPort;
        _f10QueryPort = f10QueryPort;
        _marketDataQueryPort = marketDataQueryPort;
        _newsQueryPort = newsQueryPort;
        _evidenceReceiptPort = evidenceReceiptPort;
    }

    /// <summary>
    /// Resolves the security, checks that it is in CN scope, runs all source reads at once, builds
    /// and audits the ten datasets, and wraps everything as an Ok result. It returns Fail only when
    /// resolution fails, times out or falls outside scope. Source failures become item failures
    /// inside a successful result.
    /// </summary>
    public override async Task<CapabilityResult> ExecuteAsync(
        GetEquityDeepResearchEvidenceCapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // 公司解析是所有后续来源查询的必要前置条件；证明其失败后再分发来源查询，避免无效全局退避。
        SecurityResolveResult resolved;
        try
        {
            // Resolution goes through the same bounded wait as the source reads, so an
            // unresponsive resolver surfaces as a TimeoutException instead of hanging.
            // Cancellation by the caller is not caught here and propagates out.
            resolved = await AwaitBoundedSourceAsync(
                    token => _securityResolverPort.ResolveAsync(
                        new SecurityResolveRequest(request.Keyword, request.Code, request.Market, true),
                        token),
                    SecurityResolutionTimeout,
                    "security:resolve",
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // Returns before any source query is started.
            return CapabilityResult.Fail("security_resolve_timeout", "证券解析超时，请稍后重试");
        }

        if (!resolved.Success || Security.IsNullOrBad(resolved.Security))
        {
            // Uses the resolver's own code and message when it supplies them, and falls back to
            // generic ones otherwise.
            return CapabilityResult.Fail(resolved.ErrorCode ?? "security_not_found", resolved.Message ?? "没有找到可研究的 A 股公司");
        }

        // Only canonical ids that start with "CN:" and contain ":SECURITY:" are accepted. Any
        // other market or instrument kind is refused before querying.
        if (!resolved.CanonicalSecurityId.StartsWith("CN:", StringComparison.Ordinal)
            || !resolved.CanonicalSecurityId.Contains(":SECURITY:", StringComparison.Ordinal))
        {
            return CapabilityResult.Fail("unsupported_equity_scope", "深度公司研究证据集目前只支持 A 股");
        }

        // Out-of-range requests are clamped instead of rejected: 5 becomes 8 and 12 becomes 10.
        // This matches the schema's 8 to 10 range for requestedFullYears.
        var fullYears = Math.Clamp(request.FullYears, 8, 10);
        // A clamped value of 0 makes QueryNewsAsync skip the news read entirely. It records no
        // attempt and no failure.
        var newsItems = Math.Clamp(request.NewsItems, 0, 50);
        var failures = new List<EquityResearchEvidenceItemFailure>();

        // ToArray starts all ten F10 tasks before anything is awaited, so they run alongside the
        // market and news tasks. Each query method turns source errors into an outcome instead of
        // throwing, so WhenAll only faults on caller cancellation.
        var f10Tasks = F10Sections
            .Select(section => QueryF10Async(resolved.Security, section, cancellationToken))
            .ToArray();
        var marketTask = QueryMarketAsync(resolved.Security, fullYears * MonthsPerYear, cancellationToken);
        var newsTask = QueryNewsAsync(resolved.Security, newsItems, cancellationToken);

        // The market and news tasks are already running. Awaiting them after the F10 batch does
        // not serialize them.
        var f10Outcomes = await Task.WhenAll(f10Tasks).ConfigureAwait(false);
        var marketOutcome = await marketTask.ConfigureAwait(false);
        var newsOutcome = await newsTask.ConfigureAwait(false);

        // Attempts are listed with F10 sections first in F10Sections order, then market, then
        // news.
        var attempts = f10Outcomes.SelectMany(outcome => outcome.Attempts)
            .Concat(marketOutcome.Attempts)
            .Concat(newsOutcome.Attempts)
            .ToList();
        // Every outcome carries at most one failure, so there is at most one failure per source
        // read.
        failures.AddRange(f10Outcomes.Where(outcome => outcome.Failure is not null).Select(outcome => outcome.Failure!));
        if (marketOutcome.Failure is not null)
        {
            failures.Add(marketOutcome.Failure);
        }

        if (newsOutcome.Failure is not null)
        {
            failures.Add(newsOutcome.Failure);
        }

        // Keeps only sections that returned an envelope, including envelopes whose status is
        // unavailable. Failed sections are simply absent, which BuildF10Dataset reports as gaps.
        // Keys are unique because F10Sections has no repeats.
        var f10BySection = f10Outcomes
            .Where(outcome => outcome.Envelope is not null)
            .ToDictionary(outcome => outcome.Section, outcome => outcome.Envelope!, StringComparer.OrdinalIgnoreCase);
        // Takes the latest timestamp among all F10 envelopes, the market read and the news
        // envelope. Missing news contributes MinValue, which is filtered out. The market outcome
        // always carries its completion time, so the result is never earlier than that.
        var asOf = new[]
            {
                f10BySection.Values.Select(envelope => envelope.AsOf),
                new[] { marketOutcome.AsOf },
                new[] { newsOutcome.Envelope?.AsOf ?? DateTimeOffset.MinValue }
            }.SelectMany(values => values)
            .Where(value => value != DateTimeOffset.MinValue)
            .DefaultIfEmpty(DateTimeOffset.UtcNow)
            .Max();

        // The initializer order is the public category order. primary_sources is always added as
        // unavailable with no records, because no port here supplies primary filings.
        var datasets = new List<EquityResearchEvidenceDataset>(10)
        {
            BuildF10Dataset("instrument", ["summary", "company"], f10BySection),
            BuildMarketDataset(marketOutcome, asOf, fullYears),
            BuildFinancialDataset("long_term_financials", f10BySection, latestOnly: false),
            BuildFinancialDataset("latest_period", f10BySection, latestOnly: true),
            BuildF10Dataset("business_segments", ["business-segments"], f10BySection),
            BuildF10Dataset(
                "valuation",
                ["worth"],
                f10BySection,
                forcePartial: true,
                additionalWarning: "当前端口只提供来源页可解析估值字段，未提供完整历史分位序列。"),
            BuildComparableCompanyDataset(resolved.Security, f10BySection),
            BuildIndustryDataset(f10BySection, newsOutcome),
            BuildF10Dataset("ownership_and_capital_actions", ["holder", "position", "capital-actions"], f10BySection),
            new(
                "primary_sources",
                "unavailable",
                "primary",
                "not-available",
                asOf,
                Array.Empty<EquityResearchEvidenceRecord>(),
                ["当前 GalvaRia 端口未接入公告原文或交易所文件；不能把 Basic F10 或资讯聚合页标为一手来源。"])
        };

        // A guard that ties the list above to CategoryOrder. Reordering or renaming one without
        // the other throws instead of silently publishing a different contract.
        if (!datasets.Select(dataset => dataset.Category).SequenceEqual(CategoryOrder, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("深度研究证据类别顺序与公开契约不一致");
        }

        // Coverage is computed from the finished datasets with the clamped year count, so its
        // expectations follow the same 8 to 10 range.
        var coverage = datasets.Select(dataset => BuildCoverage(dataset, fullYears)).ToList();
        var hasAnyRecord = datasets.Any(dataset => dataset.Records.Count > 0);
        var allComplete = coverage.All(item => item.Status == "complete");
        // Unavailable only when no dataset returned a single record. Complete requires every
        // coverage status to be complete, not every dataset status, and coverage can be stricter
        // than its dataset.
        var overallStatus = !hasAnyRecord
            ? "unavailable"
            : allComplete ? "complete" : "partial";
        // Dataset warnings come first, then one "category: message" line per failure. Ordinal
        // Distinct keeps the first copy of each text and removes repeats across datasets.
        var warnings = datasets.SelectMany(dataset => dataset.Warnings)
            .Concat(failures.Select(failure => $"{failure.Category}: {failure.Message}"))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        // Inserted at index 0 so this restriction is the first warning a consumer reads.
        if (overallStatus == "partial")
        {
            warnings.Insert(0, "证据集存在明确缺口；下游必须生成受限报告，不得宣称完整深度研究。");
        }

        // Holds the security context for the payload, not a status. It takes the Security of the
        // first F10 envelope the dictionary yields. When no section returned, it builds a context
        // from the resolved code and market.
        var status = f10BySection.Values.Select(envelope => envelope.Security).FirstOrDefault()
            ?? new QuoteSecurityContext(resolved.Security.Code.ToString(), resolved.Security.Market.ToString(), null);
        var payload = new EquityDeepResearchEvidenceCapabilityResult(
            SchemaVersion,
            status,
            resolved.CanonicalSecurityId,
            resolved.ScopeId,
            asOf,
            overallStatus,
            SourceId,
            fullYears,
            datasets,
            coverage,
            failures,
            attempts,
            warnings);
        // A receipt is requested only when the caller opts in. Without it, SourceEvidenceId stays
        // unset and no receipt warning is added.
        if (request.IssueEvidenceId)
        {
            payload = IssueEvidenceId(payload, context.Caller);
        }

        // Counts leaf fields, not records. For example, two records with six and four fields
        // report 10.
        var returnedCount = datasets.Sum(dataset => dataset.Records.Sum(record => record.Fields.Count));
        // The metadata Coverage uses the same allComplete flag that decided overallStatus, so the
        // two cannot disagree.
        return CapabilityResult.Ok(
            overallStatus == "complete" ? "已获取完整深度研究证据集" : "已获取受限深度研究证据集",
            payload,
            new CapabilityContextMetadata
            {
                ResultClass = "ephemeral_evidence",
                StateKind = "equity.deep_research",
                ScopeId = resolved.ScopeId,
                ObservedAtMs = asOf.ToUnixTimeMilliseconds(),
                Source = "origin_query",
                Freshness = "unknown",
                Coverage = allComplete ? "complete" : "partial",
                ReturnedCount = (ulong)returnedCount
            });
    }

    /// <summary>
    /// Flattens every leaf field of every dataset into a receipt leaf, tagged with the canonical
    /// security id and its dataset's Source. If a receipt id comes back, it is returned on a copy
    /// of the payload; otherwise a copy carries an extra warning.
    /// </summary>
    private EquityDeepResearchEvidenceCapabilityResult IssueEvidenceId(
        EquityDeepResearchEvidenceCapabilityResult payload,
        string caller)
    {
        var leaves = payload.Datasets
            .SelectMany(dataset => dataset.Records.SelectMany(record => record.Fields.Select(field =>
                new ResearchEvidenceLeaf(
                    field.Locator,
                    field.Value,
                    field.Unit,
                    field.Period,
                    field.EffectiveDate,
                    payload.CanonicalSecurityId,
                    dataset.Source))))
            .ToArray();
        // With no leaves the port is never called. Both that case and a null port or null id lead
        // to the warning branch below.
        var evidenceId = leaves.Length == 0
            ? null
            : _evidenceReceiptPort?.Issue(new ResearchEvidenceReceipt(
                ReceiptKind,
                caller,
                leaves));
        // Uses a with-copy, so the payload passed in is left unchanged.
        return evidenceId is null
            ? payload with
              {
                  Warnings = payload.Warnings
                      .Append("可信证据回执未签发，本次结果不能被 evidence_validate_claims 引用。")
                      .ToArray()
              }
            : payload with { SourceEvidenceId = evidenceId };
    }

    /// <summary>
    /// Reads one F10 section with up to MaxReadAttempts tries. It returns an outcome holding the
    /// envelope or a failure, plus every attempt made.
    /// </summary>
    private async Task<F10QueryOutcome> QueryF10Async(
        Security security,
        string section,
        CancellationToken cancellationToken)
    {
        var attempts = new List<EquityResearchEvidenceSourceAttempt>();
        for (var attempt = 1; attempt <= MaxReadAttempts; attempt++)
        {
            try
            {
                var envelope = await AwaitBoundedSourceAsync(
                        token => _f10QueryPort.GetStructuredAsync(security, section, F10FieldBudget, token),
                        SourceAttemptTimeout,
                        $"f10:{section}",
                        cancellationToken)
                    .ConfigureAwait(false);
                // A returned envelope counts as a successful attempt even when its status is
                // unavailable. That case is not retried and becomes a non-retryable
                // source_unavailable failure that reuses the envelope's first warning.
                attempts.Add(SuccessfulAttempt($"f10:{section}", attempt));
                return new(
                    section,
                    envelope,
                    envelope.Status == "unavailable"
                        ? new EquityResearchEvidenceItemFailure(
                            CategoryForSection(section),
                            "source_unavailable",
                            envelope.Warnings.FirstOrDefault() ?? $"{section} 数据不可用",
                            false)
                        : null,
                    attempts);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The catch filter lets caller-cancellation OperationCanceledExceptions escape.
                // Anything else, including the TimeoutException raised by the bounded wait, lands
                // here and is classified.
                var transient = IsTransientSourceFailure(exception);
                // TimeoutException 和 HTTP 临时失败都表示请求没有完成；200ms 后重发同一只读 key，不记录或重试业务输入。
                attempts.Add(FailedAttempt($"f10:{section}", attempt, transient, "source_query_failed"));
                // A non-transient error fails at once after one attempt. For example, two HTTP 503
                // responses in a row produce two failed attempts and a failure marked retryable
                // true.
                if (!transient || attempt == MaxReadAttempts)
                {
                    return new(
                        section,
                        null,
                        new EquityResearchEvidenceItemFailure(
                            CategoryForSection(section),
                            "source_query_failed",
                            $"{section} 数据源查询失败",
                            transient),
                        attempts);
                }

                // The delay honours the caller's token. Because it runs inside the catch block,
                // cancellation during the delay propagates out of the method instead of being
                // caught.
                await Task.Delay(RetryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }

        // Only reachable if the loop ended without returning, and every path on the last attempt
        // returns.
        throw new InvalidOperationException("F10 只读重试状态机未结算");
    }

    /// <summary>
    /// Reads monthly candles with the same retry pattern as QueryF10Async. Every outcome's AsOf is
    /// the completion time of the read, not a date taken from the bars.
    /// </summary>
    private async Task<MarketQueryOutcome> QueryMarketAsync(
        Security security,
        int count,
        CancellationToken cancellationToken)
    {
        var attempts = new List<EquityResearchEvidenceSourceAttempt>();
        for (var attempt = 1; attempt <= MaxReadAttempts; attempt++)
        {
            try
            {
                var bars = await AwaitBoundedSourceAsync(
                        token => _marketDataQueryPort.GetCandleBarsAsync(security, "1mo", count, null, null, token),
                        SourceAttemptTimeout,
                        "market:1mo",
                        cancellationToken)
                    .ConfigureAwait(false);
                attempts.Add(SuccessfulAttempt("market:1mo", attempt));
                // A null or empty bar list counts as a successful call but becomes a non-retryable
                // failure with an empty bar array, so callers never receive null bars.
                return bars is { Count: > 0 }
                    ? new(bars, DateTimeOffset.UtcNow, null, attempts)
                    : new(
                        Array.Empty<CandleBarSnapshot>(),
                        DateTimeOffset.UtcNow,
                        new EquityResearchEvidenceItemFailure("market_history", "market_history_unavailable", "月线历史行情为空", false),
                        attempts);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                var transient = IsTransientSourceFailure(exception);
                attempts.Add(FailedAttempt("market:1mo", attempt, transient, "market_history_query_failed"));
                // Same rule as F10: at most one retry, and only for transient errors.
                if (!transient || attempt == MaxReadAttempts)
                {
                    return new(
                        Array.Empty<CandleBarSnapshot>(),
                        DateTimeOffset.UtcNow,
                        new EquityResearchEvidenceItemFailure("market_history", "market_history_query_failed", "月线历史行情查询失败", transient),
                        attempts);
                }

                await Task.Delay(RetryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException("行情只读重试状态机未结算");
    }

    /// <summary>
    /// Reads related news with the same retry pattern. When newsItems is 0 it returns an outcome
    /// whose envelope and failure are both null, which BuildIndustryDataset treats as "news not
    /// obtained".
    /// </summary>
    private async Task<NewsQueryOutcome> QueryNewsAsync(
        Security security,
        int newsItems,
        CancellationToken cancellationToken)
    {
        if (newsItems == 0)
        {
            return new(null, null, Array.Empty<EquityResearchEvidenceSourceAttempt>());
        }

        var attempts = new List<EquityResearchEvidenceSourceAttempt>();
        for (var attempt = 1; attempt <= MaxReadAttempts; attempt++)
        {
            try
            {
                // 证券相关资讯接口的 maxPageSize 实际是总数量上限；第 1 页即可取得最近相关记录。
                var envelope = await AwaitBoundedSourceAsync(
                        token => _newsQueryPort.GetRelatedAsync(security, 1, newsItems, token),
                        SourceAttemptTimeout,
                        "news:related",
                        cancellationToken)
                    .ConfigureAwait(false);
                // As with F10, an unavailable envelope is a successful attempt that turns into a
                // non-retryable failure.
                attempts.Add(SuccessfulAttempt("news:related", attempt));
                return new(
                    envelope,
                    envelope.Status == "unavailable"
                        ? new EquityResearchEvidenceItemFailure(
                            "industry_drivers",
                            "related_news_unavailable",
                            envelope.Warnings.FirstOrDefault() ?? "相关资讯不可用",
                            false)
                        : null,
                    attempts);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                var transient = IsTransientSourceFailure(exception);
                attempts.Add(FailedAttempt("news:related", attempt, transient, "related_news_query_failed"));
                // A final failure leaves the envelope null, so the industry dataset falls back to
                // F10 fields only.
                if (!transient || attempt == MaxReadAttempts)
                {
                    return new(
                        null,
                        new EquityResearchEvidenceItemFailure(
                            "industry_drivers",
                            "related_news_query_failed",
                            "相关资讯查询失败",
                            transient),
                        attempts);
                }

                await Task.Delay(RetryDelayMilliseconds, cancellationToken).ConfigureAwait(false);
            }
        }

        throw new InvalidOperationException("资讯只读重试状态机未结算");
    }

    /// <summary>
    /// A missing section, or one whose status is not complete, makes the result partial. Without
    /// records the result is unavailable whatever the envelopes say, and forcePartial caps it at
    /// partial. Sources are joined with '+', e.g. "a+b", and "galvaria-f10" is used when no section
    /// returned.
    /// </summary>
    private static EquityResearchEvidenceDataset BuildF10Dataset(
        string category,
        IReadOnlyList<string> sections,
        IReadOnlyDictionary<string, QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> f10BySection,
        bool forcePartial = false,
        string? additionalWarning = null)
    {
        var records = new List<EquityResearchEvidenceRecord>();
        var warnings = new List<string>();
        var sources = new List<string>();
        var asOf = DateTimeOffset.MinValue;
        var partial = false;
        foreach (var section in sections)
        {
            if (!f10BySection.TryGetValue(section, out var envelope))
            {
                partial = true;
                warnings.Add($"{section} 未返回可用数据。");
                continue;
            }

            // The dataset's AsOf is the latest AsOf among the sections that returned.
            asOf = envelope.AsOf > asOf ? envelope.AsOf : asOf;
            // One section that is not complete is enough to make the whole dataset partial.
            partial |= envelope.Status != "complete";
            sources.Add(envelope.Source);
            warnings.AddRange(envelope.Warnings);
            // Each section detail can expand into a section-level record plus one record per
            // source record; see ConvertF10Section.
            records.AddRange(envelope.Details.SelectMany(detail => ConvertF10Section(category, detail)));
        }

        if (!string.IsNullOrWhiteSpace(additionalWarning))
        {
            warnings.Add(additionalWarning);
        }

        var status = records.Count == 0
            ? "unavailable"
            : forcePartial || partial ? "partial" : "complete";
        // When no section returned, AsOf falls back to the current time, because MinValue is never
        // published.
        return new(
            category,
            status,
            "aggregated",
            sources.Distinct(StringComparer.Ordinal).DefaultIfEmpty("galvaria-f10").Aggregate((left, right) => $"{left}+{right}"),
            asOf == DateTimeOffset.MinValue ? DateTimeOffset.UtcNow : asOf,
            records,
            warnings.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Both financial categories read the same finance-periods section. long_term_financials keeps
    /// every record, while latest_period keeps a cut-down copy.
    /// </summary>
    private static EquityResearchEvidenceDataset BuildFinancialDataset(
        string category,
        IReadOnlyDictionary<string, QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> f10BySection,
        bool latestOnly)
    {
        var dataset = BuildF10Dataset(category, ["finance-periods"], f10BySection);
        // With no records, latest_period stays unavailable exactly as BuildF10Dataset decided.
        if (!latestOnly || dataset.Records.Count == 0)
        {
            return dataset;
        }

        // latest_period 至少同时返回最近可比的两期；只有一期时报告增速会变成单点推断，必须自然降级为 partial。
        // 不增加年度记录的重复标记；latest_period 的附加说明足以阻断其单点增速解释。
        var latestRecords = dataset.Records.Take(2).ToArray();
        // "Latest" means the first two records in the order the section returned them; no sorting
        // by period is done here. The status is downgraded only when fewer than two records exist.
        return dataset with
        {
            Records = latestRecords,
            Status = latestRecords.Length >= 2 ? dataset.Status : "partial",
            Warnings = latestRecords.Length < 2
                ? dataset.Warnings.Append("最新期与可比期未同时取得。").ToArray()
                : dataset.Warnings
        };
    }

    /// <summary>
    /// Builds comparable-company candidates from the valuation-comparables section and removes any
    /// record that refers to the target company itself.
    /// </summary>
    private static EquityResearchEvidenceDataset BuildComparableCompanyDataset(
        Security target,
        IReadOnlyDictionary<string, QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> f10BySection)
    {
        // forcePartial means a non-empty candidate set is never complete.
        var dataset = BuildF10Dataset("comparable_companies", ["valuation-comparables"], f10BySection, forcePartial: true);
        var targetCode = target.Code.ToString();
        // A record is dropped if its Id ends with ":" plus the target code, or if a valuation.code
        // field equals that code, ignoring case. For example, with target code 000001, the record
        // "peer:000001" is removed.
        var validComparables = dataset.Records
            .Where(record => !record.Id.EndsWith($":{targetCode}", StringComparison.OrdinalIgnoreCase)
                             && !record.Fields.Any(field =>
                                 string.Equals(field.Key, "valuation.code", StringComparison.OrdinalIgnoreCase)
                                 && string.Equals(field.Value, targetCode, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (validComparables.Length > 0)
        {
            // Kept candidates keep the forced partial status and get a warning that comparability
            // is not yet verified.
            return dataset with
            {
                Records = validComparables,
                Warnings = dataset.Warnings
                    .Append("A 股同行只是来源候选；业务模式与收入结构仍需研究阶段核验后才能用于比较。")
                    .Distinct(StringComparer.Ordinal)
                    .ToArray()
            };
        }

        // When filtering leaves nothing, the dataset is unavailable with no records, even if the
        // source returned rows for the target.
        return dataset with
        {
            Status = "unavailable",
            Records = Array.Empty<EquityResearchEvidenceRecord>(),
            Warnings = dataset.Warnings
                .Append("来源未返回目标公司之外的 A 股可比候选；已拒绝用海外信息服务公司或目标自身冒充同行。")
                .Distinct(StringComparer.Ordinal)
                .ToArray()
        };
    }

    /// <summary>
    /// Reduces monthly bars to one bar per calendar year. Bars with unparseable dates are dropped,
    /// the rest are grouped by year and only the last fullYears years are kept. Within each year
    /// the latest bar wins, with ties broken by source position. For example, bars from Jan 2015 to
    /// Jun 2024 with fullYears 10 give ten records for 2015 to 2024, each from December except
    /// 2024, which uses June.
    /// </summary>
    private static EquityResearchEvidenceDataset BuildMarketDataset(
        MarketQueryOutcome outcome,
        DateTimeOffset fallbackAsOf,
        int fullYears)
    {
        // 月线事实先按时间标准化，再投影为日历年度观测。
        var monthRecords = outcome.Bars
            .Select((bar, index) => new { Bar = bar, SourceIndex = index, ObservedAt = TryReadMarketTime(bar.DateTime) })
            .Where(item => item.ObservedAt.HasValue)
            .GroupBy(item => item.ObservedAt!.Value.Year)
            .OrderBy(group => group.Key)
            .TakeLast(fullYears)
            .Select(group => group.OrderBy(item => item.ObservedAt)
                .ThenBy(item => item.SourceIndex)
                .Last())
            .ToArray();
        // If no bar date parses, the last fullYears raw bars are used as they are. These are
        // months rather than years, and a warning below notes the misalignment.
        var hasNormalizedYears = monthRecords.Length > 0;
        var records = (hasNormalizedYears
                ? monthRecords.Select(item => item.Bar)
                : outcome.Bars.TakeLast(fullYears))
            .Select((bar, index) =>
            {
                // Ids are numbered by position, starting at 1 for the oldest retained year.
                var recordId = $"annual-market-observation-{index + 1}";
                var prefix = LocatorPrefix("market_history", recordId);
                // The bar's DateTime string becomes both the label and the period. The record
                // carries no effective date or source URL.
                return new EquityResearchEvidenceRecord(
                    recordId,
                    "annual_market_observation",
                    bar.DateTime,
                    bar.DateTime,
                    null,
                    null,
                    new[]
                    {
                        NumberField(prefix, "open", "开盘价", bar.Open, bar.DateTime),
                        NumberField(prefix, "high", "最高价", bar.High, bar.DateTime),
                        NumberField(prefix, "low", "最低价", bar.Low, bar.DateTime),
                        NumberField(prefix, "close", "收盘价", bar.Close, bar.DateTime),
                        NumberField(prefix, "volume", "成交量", bar.Volume, bar.DateTime),
                        NumberField(prefix, "amount", "成交额", bar.Amount, bar.DateTime, "CNY")
                    }.Where(field => field.Value.Length > 0).ToArray());
            })
            .ToList();
        var warnings = new List<string>();
        // An empty result, too few aligned years and the raw-bar fallback each produce one
        // explanatory warning.
        if (records.Count == 0)
        {
            warnings.Add("月线历史行情不可用。");
        }
        else if (!hasNormalizedYears || records.Count < fullYears)
        {
            warnings.Add($"长期行情期望覆盖 {fullYears} 个自然年，实际只对齐 {records.Count} 个年度观测。");
        }
        // Status depends only on the record count compared with fullYears.
        return new(
            "market_history",
            records.Count == 0 ? "unavailable" : records.Count < fullYears ? "partial" : "complete",
            "aggregated",
            "galvaria-market-data",
            outcome.AsOf == DateTimeOffset.MinValue ? fallbackAsOf : outcome.AsOf,
            records,
            warnings);
    }

    /// <summary>
    /// Combines the F10 industry field section with related-news records. News is what can make
    /// this dataset complete; F10 alone is at most partial.
    /// </summary>
    private static EquityResearchEvidenceDataset BuildIndustryDataset(
        IReadOnlyDictionary<string, QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> f10BySection,
        NewsQueryOutcome newsOutcome)
    {
        var dataset = BuildF10Dataset("industry_drivers", ["field"], f10BySection);
        if (newsOutcome.Envelope is null)
        {
            // 相关资讯是公司级新闻驱动的精确来源。申万行业名称不能在来源未返回相关资讯时投影代替公司驱动。
            return dataset with
            {
                Status = dataset.Records.Count == 0 ? "unavailable" : "partial",
                Warnings = dataset.Warnings.Append("相关资讯未取得，行业驱动只覆盖 F10 行业字段。").ToArray()
            };
        }
        // News records are appended after the F10 records, in the order the news envelope lists
        // them.
        var records = dataset.Records.ToList();
        records.AddRange(newsOutcome.Envelope.Details.Select((item, index) =>
        {
            // News ids are related-news-1, related-news-2 and so on, which keeps their locators
            // distinct from F10 record locators.
            var recordId = $"related-news-{index + 1}";
            var locatorPrefix = LocatorPrefix("industry_drivers", recordId);
            // The publish time is written in round-trip ISO 8601 with the invariant culture and
            // used as the effective date. The period stays null, and the news URL becomes the
            // source URL of both the record and its fields.
            return new EquityResearchEvidenceRecord(
                recordId,
                "related_news",
                item.Title,
                null,
                item.PublishTime.ToString("O", CultureInfo.InvariantCulture),
                item.Url,
                [
                    new EquityResearchEvidenceField(
                        $"{locatorPrefix}.fields.title",
                        "title",
                        "标题",
                        item.Title,
                        null,
                        null,
                        item.PublishTime.ToString("O", CultureInfo.InvariantCulture),
                        item.Url),
                    new EquityResearchEvidenceField(
                        $"{locatorPrefix}.fields.source",
                        "source",
                        "来源",
                        item.Source,
                        null,
                        null,
                        item.PublishTime.ToString("O", CultureInfo.InvariantCulture),
                        item.Url)
                ]);
        }));
        // CanLoadMore marks the set as partial because the source reports more related news than
        // was returned.
        var partial = dataset.Status != "complete"
                      || newsOutcome.Envelope.Status != "complete"
                      || newsOutcome.Envelope.Summary.CanLoadMore;
        // AsOf takes the later of the two sources. Source joins both names with '+', so it starts
        // with "galvaria-f10" when no F10 section returned.
        return dataset with
        {
            Records = records,
            Status = partial ? "partial" : "complete",
            AsOf = newsOutcome.Envelope.AsOf > dataset.AsOf ? newsOutcome.Envelope.AsOf : dataset.AsOf,
            Source = $"{dataset.Source}+{newsOutcome.Envelope.Source}",
            Warnings = dataset.Warnings.Concat(newsOutcome.Envelope.Warnings).Distinct(StringComparer.Ordinal).ToArray()
        };
    }

    /// <summary>
    /// Turns one F10 section snapshot into evidence records. The section's own fields become one
    /// record with no period, and each source record keeps its own period and effective date. All
    /// of them use the section URL.
    /// </summary>
    private static IEnumerable<EquityResearchEvidenceRecord> ConvertF10Section(string category, F10SectionSnapshot section)
    {
        // 股本、实控人、价格波动和行业重要指标主要以 section.fields 形式返回；records 为空时不能遗漏这些字段。
        if (section.Fields.Count > 0)
        {
            // Prefixing with "section-" keeps this id apart from the ids of the section's own
            // records.
            var recordId = $"section-{section.Id}";
            yield return new EquityResearchEvidenceRecord(
                recordId,
                "f10_section",
                section.Name,
                null,
                null,
                section.Url,
                ConvertFields(category, recordId, section.Fields, null, null, section.Url));
        }

        // A null Records list is treated as empty.
        foreach (var record in section.Records ?? Array.Empty<F10RecordSnapshot>())
        {
            yield return new EquityResearchEvidenceRecord(
                record.Id,
                record.Type,
                record.Label,
                record.Period,
                record.EffectiveDate,
                section.Url,
                ConvertFields(category, record.Id, record.Fields, record.Period, record.EffectiveDate, section.Url));
        }
    }

    /// <summary>
    /// Builds each field's locator from the normalized category, record id and key, with the
    /// field's index appended. For example, category latest_period, record 2023-12-31, key "Net
    /// Profit" at index 3 becomes datasets.latest_period.records.2023-12-31.fields.net_profit_3.
    /// The index keeps locators distinct when keys repeat.
    /// </summary>
    private static IReadOnlyList<EquityResearchEvidenceField> ConvertFields(
        string category,
        string recordId,
        IReadOnlyList<F10FieldSnapshot> fields,
        string? period,
        string? effectiveDate,
        string sourceUrl)
    {
        var prefix = LocatorPrefix(category, recordId);
        // Period and effective date come from the record, not from each field, so every field of
        // one record shares them.
        return fields.Select((field, index) => new EquityResearchEvidenceField(
                $"{prefix}.fields.{NormalizeLocatorPart(field.Key, index)}_{index}",
                field.Key,
                field.Label,
                field.Value,
                field.Unit,
                period,
                effectiveDate,
                sourceUrl))
            .ToArray();
    }

    /// <summary>
    /// Formats an optional number for a market field. G17 with the invariant culture gives a
    /// round-trippable text such as "12.5". Null, NaN and infinities become an empty string, which
    /// BuildMarketDataset filters out.
    /// </summary>
    private static EquityResearchEvidenceField NumberField(
        string locatorPrefix,
        string key,
        string label,
        double? value,
        string period,
        string? unit = null)
    {
        var formatted = value is { } finite && double.IsFinite(finite)
            ? finite.ToString("G17", CultureInfo.InvariantCulture)
            : string.Empty;
        // The locator uses the plain key with no index, which stays unique because each market
        // record uses six fixed keys.
        return new EquityResearchEvidenceField(
            $"{locatorPrefix}.fields.{key}",
            key,
            label,
            formatted,
            unit,
            period,
            null,
            null);
    }

    /// <summary>
    /// Audits one dataset. It collects its distinct periods, units and source URLs, compares an
    /// observation count with the expected minimum, and derives a coverage status that can only
    /// stay the same or get stricter than the dataset's own status.
    /// </summary>
    private static EquityResearchEvidenceCoverage BuildCoverage(
        EquityResearchEvidenceDataset dataset,
        int requestedFullYears)
    {
        var periods = dataset.Records.SelectMany(record => record.Fields.Select(field => field.Period).Append(record.Period))
            .Where(period => !string.IsNullOrWhiteSpace(period))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var units = dataset.Records.SelectMany(record => record.Fields.Select(field => field.Unit))
            .Where(unit => !string.IsNullOrWhiteSpace(unit))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var sources = dataset.Records.SelectMany(record => record.Fields.Select(field => field.SourceUrl).Append(record.SourceUrl))
            .Where(source => !string.IsNullOrWhiteSpace(source))
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The yearly categories need fullYears observations, latest_period needs 2, and every
        // other category needs 1.
        var expectedMinimum = dataset.Category is "long_term_financials" or "market_history"
            ? requestedFullYears
            : dataset.Category is "latest_period" ? 2 : 1;
        // long_term_financials counts distinct full-year periods rather than records. For example,
        // the periods 2023-12-31, 2023-09-30 and 2022 count as 2. Every other category counts
        // records.
        var fullYearCount = dataset.Category == "long_term_financials"
            ? periods.Count(IsFullYearPeriod)
            : dataset.Records.Count;
        var gaps = new List<string>();
        var gapStatus = dataset.Status;
        // A shortfall turns the status partial, or unavailable at zero, and records the expected
        // and actual counts as a gap.
        if (fullYearCount < expectedMinimum)
        {
            gapStatus = fullYearCount == 0 ? "unavailable" : "partial";
            gaps.Add($"期望至少 {expectedMinimum} 个同口径观测，实际只有 {fullYearCount} 个。");
        }

        // Valuation coverage is never complete: it is partial whenever records exist, because no
        // historical percentile series is provided.
        if (dataset.Category == "valuation")
        {
            gapStatus = fullYearCount == 0 ? "unavailable" : "partial";
            gaps.Add("缺少可验证的历史估值分位序列。");
        }

        // Non-empty comparable sets are always capped at partial here as well.
        if (dataset.Category == "comparable_companies" && fullYearCount > 0)
        {
            gapStatus = "partial";
            gaps.Add("可比对象的业务模式可比性需由研究方法另行验证。");
        }

        // Dataset warnings are copied into gaps only when the dataset itself is not complete. The
        // predicate checks the dataset status, not the warning text.
        gaps.AddRange(dataset.Warnings.Where(warning => dataset.Status != "complete"));
        return new(
            dataset.Category,
            gapStatus,
            periods,
            units,
            sources,
            expectedMinimum,
            fullYearCount,
            gaps.Distinct(StringComparer.Ordinal).ToArray());
    }

    /// <summary>
    /// Treats a period as a full fiscal year when it is a four-character integer such as "2023",
    /// ends in "-12-31", or is an eight-character string ending in "1231" such as "20231231".
    /// "2023-09-30" does not qualify.
    /// </summary>
    private static bool IsFullYearPeriod(string period)
    {
        var text = period.Trim();
        if ((text.Length == 4 && int.TryParse(text, out _)) || text.EndsWith("-12-31", StringComparison.Ordinal))
        {
            return true;
        }

        return text.Length == 8 && text.EndsWith("1231", StringComparison.Ordinal);
    }

    /// <summary>
    /// Envelope is null only when the query failed. Failure can also be set alongside an envelope
    /// whose status is unavailable.
    /// </summary>
    private sealed record F10QueryOutcome(
        string Section,
        QuoteDataEnvelope<F10Summary, F10SectionSnapshot>? Envelope,
        EquityResearchEvidenceItemFailure? Failure,
        IReadOnlyList<EquityResearchEvidenceSourceAttempt> Attempts);

    /// <summary>
    /// Parses a bar's date with the invariant culture and assumes UTC when no offset is given. Text
    /// that does not parse yields null, and the bar is then excluded from yearly grouping.
    /// </summary>
    private static DateTimeOffset? TryReadMarketTime(string period)
    {
        return DateTimeOffset.TryParse(
            period.Trim(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var value)
            ? value
            : null;
    }

    private sealed record MarketQueryOutcome(
        IReadOnlyList<CandleBarSnapshot> Bars,
        DateTimeOffset AsOf,
        EquityResearchEvidenceItemFailure? Failure,
        IReadOnlyList<EquityResearchEvidenceSourceAttempt> Attempts);

    /// <summary>
    /// Both Envelope and Failure are null when the news read was skipped because zero items were
    /// requested.
    /// </summary>
    private sealed record NewsQueryOutcome(
        QuoteDataEnvelope<RelatedNewsSummary, RelatedNewsItemSnapshot>? Envelope,
        EquityResearchEvidenceItemFailure? Failure,
        IReadOnlyList<EquityResearchEvidenceSourceAttempt> Attempts);

    /// <summary>
    /// Decides whether a failed attempt is retried. Timeouts, cancellations that did not come from
    /// the caller, HTTP errors without a status code, 408, 429 and every 5xx code count as
    /// transient. Other status codes and all other exception types are final after one attempt.
    /// </summary>
    private static bool IsTransientSourceFailure(Exception exception)
    {
        if (exception is TimeoutException or OperationCanceledException)
        {
            return true;
        }

        return exception is HttpRequestException http
               && (http.StatusCode is null
                   or HttpStatusCode.RequestTimeout
                   or HttpStatusCode.TooManyRequests
                   or >= HttpStatusCode.InternalServerError);
    }

    /// <summary>
    /// 在调用方取消之外强制独立截止时间，
    /// 超时后明确丢弃晚到任务。
    /// </summary>
    private static async Task<T> AwaitBoundedSourceAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        TimeSpan timeout,
        string operationName,
        CancellationToken callerCancellationToken)
    {
        // The linked source cancels on either the caller's token or the timeout. Its token is
        // passed to the operation so a cooperative port can stop early.
        using var timeoutCancellation = CancellationTokenSource.CreateLinkedTokenSource(callerCancellationToken);
        timeoutCancellation.CancelAfter(timeout);

        var operationTask = operation(timeoutCancellation.Token);
        try
        {
            // WaitAsync ends the wait at the deadline even if the operation ignores its token.
            return await operationTask.WaitAsync(timeoutCancellation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!callerCancellationToken.IsCancellationRequested && timeoutCancellation.IsCancellationRequested)
        {
            // Only the timeout fired and the caller did not cancel, so this is reported as a
            // TimeoutException named after the operation, for example "f10:worth exceeded 12
            // seconds".
            ObserveLateSourceTask(operationTask);
            throw new TimeoutException($"{operationName} exceeded {timeout.TotalSeconds:0.#} seconds");
        }
        catch (OperationCanceledException) when (callerCancellationToken.IsCancellationRequested)
        {
            // Caller cancellation is rethrown unchanged, so it passes the retry filters and stops
            // the whole capability.
            ObserveLateSourceTask(operationTask);
            throw;
        }
    }

    /// <summary>
    /// Attaches a continuation that runs only if the abandoned task later faults. Reading its
    /// Exception marks that exception as observed, so a late failure does not surface as an
    /// unobserved task exception.
    /// </summary>
    private static void ObserveLateSourceTask<T>(Task<T> operationTask)
    {
        _ = operationTask.ContinueWith(
            static faultedTask => faultedTask.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// A successful attempt is never retryable and has no code. The source field is always
    /// "galvaria", as the schema requires.
    /// </summary>
    private static EquityResearchEvidenceSourceAttempt SuccessfulAttempt(string operation, int attempt)
        => new("galvaria", operation, attempt, "success", false, null);

    private static EquityResearchEvidenceSourceAttempt FailedAttempt(
        string operation,
        int attempt,
        bool retryable,
        string code)
        => new("galvaria", operation, attempt, "failed", retryable, code);

    /// <summary>
    /// Maps F10 sections to the category that their failures are reported under. Any unknown
    /// section falls back to instrument.
    /// </summary>
    private static string CategoryForSection(string section)
    {
        return section switch
        {
            "summary" or "company" => "instrument",
            "finance-periods" => "long_term_financials",
            "business-segments" => "business_segments",
            "worth" => "valuation",
            "valuation-comparables" => "comparable_companies",
            "field" => "industry_drivers",
            "capital-actions" or "holder" or "position" => "ownership_and_capital_actions",
            _ => "instrument"
        };
    }

    /// <summary>
    /// For example, market_history with annual-market-observation-1 gives
    /// datasets.market_history.records.annual-market-observation-1.
    /// </summary>
    private static string LocatorPrefix(string category, string recordId)
        => $"datasets.{NormalizeLocatorPart(category, 0)}.records.{NormalizeLocatorPart(recordId, 0)}";

    /// <summary>
    /// Lowercases with the invariant culture and replaces every character other than a letter,
    /// digit, '-' or '_' with '_'. Non-ASCII letters such as Chinese characters are kept as
    /// letters. If the value is blank after trimming, it becomes item_ plus the fallback index, for
    /// example item_4.
    /// </summary>
    private static string NormalizeLocatorPart(string value, int fallbackIndex)
    {
        var normalized = new string(value.Trim().ToLowerInvariant()
            .Select(character => char.IsLetterOrDigit(character) || character is '-' or '_' ? character : '_')
            .ToArray());
        return string.IsNullOrWhiteSpace(normalized) ? $"item_{fallbackIndex}" : normalized;
    }
}
