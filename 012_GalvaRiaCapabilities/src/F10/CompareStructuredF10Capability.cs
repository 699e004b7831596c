/*
 * Compares structured F10 data for 2 to 20 securities on one frozen set of sections, report
 * periods, fields, currency and unit. The request is first trimmed, deduplicated and
 * bounds-checked, then each target is resolved one at a time, and resolution failures are
 * collected. Every resolved security then has all its sections queried under a shared semaphore.
 * The report periods are the requested ones or, if none were given, the ones common to all
 * successful targets. Each security becomes a grid of cells in which a currency or unit mismatch
 * marks the cell non-comparable. The counts of cells and failures decide the overall status, and a
 * hash of the normalized request becomes the scope id.
 */
using System.Security.Cryptography;
using System.Text;
using GalvaRia.Interface.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Model;

namespace GalvaRia.Capabilities.F10;
using Security = GalvaRia.Model.Security;

public sealed class CompareStructuredF10Capability(
    ISecurityResolverPort securityResolverPort,
    IF10QueryPort f10QueryPort) : ClientCapabilityBase<CompareStructuredF10CapabilityRequest>
{
    /// <summary>
    /// Applied after deduplication, so the check counts distinct targets, not raw request entries.
    /// </summary>
    private const int MaximumSecurityCount = 20;
    /// <summary>
    /// Limits how many securities are queried at once; each holds one slot while its up to three
    /// section queries run together, so at most 24 section calls are in flight.
    /// </summary>
    private const int MaximumParallelism = 8;
    /// <summary>
    /// Used only in the context metadata; the data payload's source field carries a different
    /// literal.
    /// </summary>
    private const string SourceId = "galvaria.f10-comparison";
    private readonly ISecurityResolverPort _securityResolverPort = securityResolverPort;
    private readonly IF10QueryPort _f10QueryPort = f10QueryPort;

    public override CapabilityDescriptor Descriptor { get; } = new(
        "f10_compare_securities",
        "多证券 F10 同口径比较",
        "f10",
        CapabilityRisk.ReadOnly,
        false,
        "一次比较 2 到 20 家公司的结构化 F10。调用开始时冻结证券、栏目、报告期、字段、币种和单位；只返回严格对齐的单元格，来源口径缺失或不一致时标记 nonComparable，不隐式换算。单公司仍使用 f10_get_structured。",
        ["按同一报告期比较贵州茅台和五粮液的营业收入与净利润", "比较 20 家公司的估值字段并标出不可比口径"],
        """
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["status", "asOf", "source", "scopeIdentity", "coverage", "query", "items", "itemFailures", "warnings"],
          "properties": {
            "status": { "type": "string", "enum": ["complete", "partial", "unavailable"] },
            "asOf": { "type": "string" },
            "source": { "type": "string" },
            "scopeIdentity": { "type": "object" },
            "coverage": { "type": "object" },
            "query": { "type": "object" },
            "items": { "type": "array", "maxItems": 20 },
            "itemFailures": { "type": "array", "maxItems": 20 },
            "warnings": { "type": "array", "items": { "type": "string" } }
          }
        }
        """,
        false,
        CapabilityExposureKind.AtomicTool,
        new EvidenceCapabilityDescriptor(
            ["instrument.f10.comparison"],
            ["aggregated"],
            ["complete", "partial", "unknown"],
            ["CN"],
            ["security"]),
        CapabilityDataSensitivity.Public);

    public override async Task<CapabilityResult> ExecuteAsync(
        CompareStructuredF10CapabilityRequest request,
        CapabilityExecutionContext context,
        CancellationToken cancellationToken = default)
    {
        // An invalid request returns before any resolver or F10 port call is made.
        if (!TryNormalizeRequest(request, out var normalized, out var failure))
        {
            return failure;
        }

        var resolved = new List<ResolvedTarget>();
        var failures = new List<CapabilityCollectionItemFailure>();
        // Resolution is awaited sequentially in normalized order, so one slow lookup delays all
        // later ones.
        foreach (var target in normalized.Securities)
        {
            var resolution = await _securityResolverPort.ResolveAsync(
                new SecurityResolveRequest(target.Keyword, target.Code, target.Market, false),
                cancellationToken).ConfigureAwait(false);
            // A failed lookup and a lookup returning a bad security are treated alike; the failure
            // identity prefers the caller's code over the keyword, and market falls back to empty.
            if (!resolution.Success || Security.IsNullOrBad(resolution.Security))
            {
                failures.Add(new CapabilityCollectionItemFailure(
                    new CapabilityCollectionSecurity(
                        target.Code ?? target.Keyword ?? string.Empty,
                        target.Market ?? string.Empty,
                        null),
                    resolution.ErrorCode ?? "security_not_found",
                    resolution.Message ?? "标的无法解析"));
                continue;
            }

            resolved.Add(new ResolvedTarget(
                resolution.Security,
                new CapabilityCollectionSecurity(
                    resolution.Security.Code.ToString(),
                    resolution.Security.Market.ToString(),
                    resolution.CanonicalSecurityId)));
        }

        // The semaphore is disposed at method exit, which is after every query task has been
        // awaited below, so no Release runs on a disposed gate.
        using var gate = new SemaphoreSlim(MaximumParallelism);
        var queryTasks = resolved.Select(async target =>
        {
            // The wait sits outside the try so a cancelled wait never reaches the finally and
            // releases a slot it did not take.
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Sections for one security run concurrently, and Task.WhenAll keeps the envelopes
                // in section order.
                var tasks = normalized.Sections
                    .Select(section => _f10QueryPort.GetStructuredAsync(
                        target.Security,
                        section,
                        100,
                        cancellationToken))
                    .ToArray();
                var envelopes = await Task.WhenAll(tasks).ConfigureAwait(false);
                return new TargetQueryResult(target, envelopes, null);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return new TargetQueryResult(target, Array.Empty<QuoteDataEnvelope<F10Summary, F10SectionSnapshot>>(), "f10_unavailable");
            }
            finally
            {
                gate.Release();
            }
        }).ToArray();
        var results = await Task.WhenAll(queryTasks).ConfigureAwait(false);
        foreach (var target in results.Where(item => item.ErrorCode is not null))
        {
            failures.Add(new CapabilityCollectionItemFailure(
                target.Target.Identity,
                target.ErrorCode!,
                "结构化 F10 暂不可用"));
        }

        // A target whose queries completed but all came back with status "unavailable" is left out
        // here and recorded as a failure further down.
        var successful = results
            .Where(item => item.ErrorCode is null
                && item.Envelopes.Any(envelope => envelope.Status != "unavailable"))
            .ToArray();
        // Explicit periods always win; common periods are only computed when the caller gave none.
        var periods = normalized.ReportPeriods.Count > 0
            ? normalized.ReportPeriods
            : FindCommonPeriods(successful);
        var query = new F10ComparisonQuery(
            normalized.Sections,
            periods,
            normalized.Fields,
            normalized.Currency,
            normalized.Unit);
        var items = successful.Select(item => BuildItem(item, query)).ToList();
        // Except relies on record equality over the same instances taken from results, so this
        // selects exactly the completed-but-unavailable targets.
        foreach (var target in results.Where(item => item.ErrorCode is null).Except(successful))
        {
            failures.Add(new CapabilityCollectionItemFailure(
                target.Target.Identity,
                "f10_unavailable",
                "结构化 F10 暂不可用"));
        }

        // Only comparable cells count as returned; missing and mismatched cells are excluded.
        var returnedCells = items.Sum(item => item.Cells.Count(cell => cell.Comparable));
        var missingCells = items.Sum(item => item.MissingItems.Count);
        // Any failure, missing field or non-comparable cell makes the result partial. For example,
        // 3 securities with 1 resolution failure give "partial", and 0 built items give
        // "unavailable".
        var partial = failures.Count > 0
            || missingCells > 0
            || items.Any(item => item.Cells.Any(cell => !cell.Comparable));
        var status = items.Count == 0
            ? "unavailable"
            : partial
                ? "partial"
                : "complete";
        // Takes the newest envelope time across successful targets, including their unavailable
        // sections, and falls back to the current time when nothing succeeded.
        var asOf = successful.Length == 0
            ? DateTimeOffset.UtcNow
            : successful.SelectMany(item => item.Envelopes)
                .Max(envelope => envelope.AsOf);
        // Built from the normalized request, so differently cased or duplicated inputs that
        // normalize the same way share a scope id whatever the resolution outcome.
        var fingerprint = CreateFingerprint(normalized);
        var scopeId = CapabilityScopeIds.Collection("f10-comparison", fingerprint);
        var warnings = new List<string>();
        // Empty periods also mean BuildItem compares current snapshot fields rather than period
        // records.
        if (periods.Count == 0)
        {
            warnings.Add("各证券没有共同报告期；不得跨期拼接比较。");
        }
        if (partial)
        {
            warnings.Add("部分字段缺失或口径不可比；不得把 nonComparable 单元格用于横向数值结论。");
        }

        // Scope identity pairs the raw request count with the deduplicated count; coverage reports
        // requested, resolved, built and failed counts.
        var data = new F10ComparisonCapabilityResult(
            status,
            asOf,
            "galvaria-f10-comparison",
            new CapabilityCollectionScopeIdentity(
                scopeId,
                "explicit",
                request.Securities.Count,
                normalized.Securities.Count),
            new CapabilityCollectionCoverage(
                request.Securities.Count,
                resolved.Count,
                items.Count,
                failures.Count,
                0),
            query,
            items,
            failures,
            warnings);
        var conclusion = status == "unavailable"
            ? "F10 比较不可用"
            : $"已比较 {items.Count} 个证券的 {returnedCells} 个同口径字段";
        // TotalCount is reported only for a complete result, where returned cells equal the whole
        // grid.
        return CapabilityResult.Ok(conclusion, data, new CapabilityContextMetadata
        {
            ResultClass = "ephemeral_evidence",
            StateKind = "instrument.f10.comparison",
            ScopeId = scopeId,
            ObservedAtMs = asOf.ToUnixTimeMilliseconds(),
            Source = "origin_query",
            Freshness = "unknown",
            Coverage = status == "complete"
                ? "complete"
                : status == "partial"
                    ? "partial"
                    : "unknown",
            ReturnedCount = (ulong)returnedCells,
            TotalCount = status == "complete" ? (ulong?)returnedCells : null,
            SourceId = SourceId,
            ProvenanceKind = "licensed_aggregator"
        });
    }

    /// <summary>
    /// Produces one cell per section × period × field, so 2 sections, 2 periods and 3 fields give
    /// 12 cells per security, whether the value is found or not.
    /// </summary>
    private static F10ComparisonItem BuildItem(
        TargetQueryResult result,
        F10ComparisonQuery query)
    {
        var cells = new List<F10ComparisonCell>();
        var missing = new List<string>();
        foreach (var section in query.Sections)
        {
            // The envelope is matched on the section it was requested for, and the detail inside
            // it on an Id equal to that section name.
            var envelope = result.Envelopes.FirstOrDefault(item =>
                string.Equals(item.Summary.RequestedSection, section, StringComparison.OrdinalIgnoreCase));
            var detail = envelope?.Details.FirstOrDefault(item =>
                string.Equals(item.Id, section, StringComparison.OrdinalIgnoreCase));
            // With no periods, DefaultIfEmpty yields one empty period, so the loop runs once
            // against the detail's current fields.
            foreach (var period in query.ReportPeriods.DefaultIfEmpty(string.Empty))
            {
                // A period uses the first record whose period matches ignoring case; a missing
                // record, detail or envelope yields no fields, so every field becomes
                // missing_field.
                var fields = !string.IsNullOrEmpty(period)
                    ? detail?.Records?.FirstOrDefault(record =>
                        string.Equals(record.Period, period, StringComparison.OrdinalIgnoreCase))?.Fields ?? []
                    : detail?.Fields ?? [];
                foreach (var field in query.Fields)
                {
                    var match = fields.FirstOrDefault(candidate =>
                        string.Equals(candidate.Key, field, StringComparison.OrdinalIgnoreCase));
                    // Without a period the id uses "current", for example
                    // "sectionA:current:fieldX".
                    var missingId = $"{section}:{(string.IsNullOrEmpty(period) ? "current" : period)}:{field}";
                    if (match is null)
                    {
                        missing.Add(missingId);
                        cells.Add(new F10ComparisonCell(section, NullIfEmpty(period), field, null, null, null, null, false, "missing_field"));
                        continue;
                    }

                    var currency = InferCurrency(match.Unit);
                    // Currency is checked before unit, so a cell with both problems reports only
                    // the currency. With Currency "CNY" and unit "万美元", the inferred currency is
                    // USD and the cell gets currency_mismatch; units are compared as strings
                    // ignoring case, with no conversion.
                    var mismatch = query.Currency is not null
                        && !string.Equals(query.Currency, currency, StringComparison.OrdinalIgnoreCase)
                        ? currency is null ? "currency_unspecified" : "currency_mismatch"
                        : query.Unit is not null
                            && !string.Equals(query.Unit, match.Unit, StringComparison.OrdinalIgnoreCase)
                            ? match.Unit is null ? "unit_unspecified" : "unit_mismatch"
                            : null;
                    cells.Add(new F10ComparisonCell(
                        section,
                        NullIfEmpty(period),
                        field,
                        match.Label,
                        match.Value,
                        currency,
                        match.Unit,
                        mismatch is null,
                        mismatch));
                }
            }
        }

        // Per-item time is the newest envelope time for that security.
        var asOf = result.Envelopes.Count == 0
            ? DateTimeOffset.UtcNow
            : result.Envelopes.Max(item => item.AsOf);
        // Lists the distinct envelope sources, comma-joined in first-seen order.
        var source = string.Join(',', result.Envelopes.Select(item => item.Source).Distinct(StringComparer.Ordinal));
        return new F10ComparisonItem(result.Target.Identity, source, asOf, cells, missing);
    }

    /// <summary>
    /// Intersects the periods found across all sections of every successful target. For example, A
    /// with {2023, 2022} and B with {2023, 2021} give {2023}; a target with no records empties the
    /// result.
    /// </summary>
    private static IReadOnlyList<string> FindCommonPeriods(
        IReadOnlyList<TargetQueryResult> results)
    {
        IEnumerable<string>? common = null;
        foreach (var result in results)
        {
            var periods = result.Envelopes
                .SelectMany(item => item.Details)
                .SelectMany(item => item.Records ?? [])
                .Select(record => record.Period)
                .Where(period => !string.IsNullOrWhiteSpace(period))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The first target seeds the set; later ones narrow it through a lazily evaluated
            // Intersect chain.
            common = common is null ? periods : common.Intersect(periods, StringComparer.OrdinalIgnoreCase);
        }

        // Periods are ordered by descending ordinal string comparison and capped at 8, which
        // matches the request limit.
        return (common ?? [])
            .OrderByDescending(item => item, StringComparer.Ordinal)
            .Take(8)
            .ToArray();
    }

    private static bool TryNormalizeRequest(
        CompareStructuredF10CapabilityRequest request,
        out NormalizedRequest normalized,
        out CapabilityResult failure)
    {
        normalized = null!;
        failure = null!;
        // Entries without a keyword or a code-plus-market pair are dropped silently rather than
        // failing the request.
        var securities = request.Securities
            .Where(IsValidTarget)
            .Select(item => new CapabilityResolvableSecurityTarget
            {
                Keyword = NullIfEmpty(item.Keyword?.Trim()),
                Code = NullIfEmpty(item.Code?.Trim()),
                Market = NullIfEmpty(item.Market?.Trim())
            })
            .DistinctBy(TargetKey, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // NormalizeList keeps one item past each limit so overflow is still detectable; for
        // example, 4 distinct sections give a length of 4, which fails the check.
        var sections = NormalizeList(request.Sections, 3);
        var periods = NormalizeList(request.ReportPeriods, 8);
        var fields = NormalizeList(request.Fields, 30);
        // Periods may be empty, but at least one section and one field are required.
        if (securities.Length is < 2 or > MaximumSecurityCount
            || sections.Length is 0 or > 3
            || periods.Length > 8
            || fields.Length is 0 or > 30)
        {
            failure = CapabilityResult.Fail(
                "invalid_f10_comparison",
                "必须提供 2 到 20 个唯一证券、1 到 3 个栏目和 1 到 30 个字段",
                null);
            return false;
        }

        normalized = new NormalizedRequest(
            securities,
            sections,
            periods,
            fields,
            NullIfEmpty(request.Currency?.Trim())?.ToUpperInvariant(),
            NullIfEmpty(request.Unit?.Trim()));
        return true;
    }

    /// <summary>
    /// Blank entries are dropped, and values are trimmed before case-insensitive deduplication, so
    /// " A" and "a" count once.
    /// </summary>
    private static string[] NormalizeList(IEnumerable<string> values, int maximum)
    {
        return values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(maximum + 1)
            .ToArray();
    }

    /// <summary>
    /// A keyword alone suffices; otherwise both code and market are required.
    /// </summary>
    private static bool IsValidTarget(CapabilityResolvableSecurityTarget target)
    {
        return !string.IsNullOrWhiteSpace(target.Keyword)
            || (!string.IsNullOrWhiteSpace(target.Code) && !string.IsNullOrWhiteSpace(target.Market));
    }

    /// <summary>
    /// The keyword takes precedence, so two targets sharing a keyword but with different codes
    /// collapse into one during deduplication.
    /// </summary>
    private static string TargetKey(CapabilityResolvableSecurityTarget target)
    {
        return string.IsNullOrWhiteSpace(target.Keyword)
            ? $"security:{target.Market}:{target.Code}"
            : $"keyword:{target.Keyword}";
    }

    /// <summary>
    /// Matches by substring on the uppercased unit, so lowercase "usd" is recognized, and returns
    /// null when nothing matches.
    /// </summary>
    private static string? InferCurrency(string? unit)
    {
        if (string.IsNullOrWhiteSpace(unit))
        {
            return null;
        }

        var normalized = unit.Trim().ToUpperInvariant();
        if (normalized.Contains("USD", StringComparison.Ordinal)
            || normalized.Contains("美元", StringComparison.Ordinal))
        {
            return "USD";
        }
        // Other currencies whose names also contain "元" are likewise tested before CNY.
        if (normalized.Contains("HKD", StringComparison.Ordinal)
            || normalized.Contains("港元", StringComparison.Ordinal))
        {
            return "HKD";
        }
        if (normalized.Contains("JPY", StringComparison.Ordinal)
            || normalized.Contains("日元", StringComparison.Ordinal))
        {
            return "JPY";
        }
        if (normalized.Contains("EUR", StringComparison.Ordinal)
            || normalized.Contains("欧元", StringComparison.Ordinal))
        {
            return "EUR";
        }
        // Any remaining unit containing the bare 元 character is taken as CNY.
        if (normalized.Contains("人民币", StringComparison.Ordinal)
            || normalized.Contains('元'))
        {
            return "CNY";
        }
        return null;
    }

    /// <summary>
    /// Only the empty string maps to null; callers trim first, so whitespace-only input also ends
    /// up null.
    /// </summary>
    private static string? NullIfEmpty(string? value) =>
        string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// The key is order-sensitive, and the result keeps the first 24 hex characters, which is 12
    /// bytes of the SHA-256 digest.
    /// </summary>
    private static string CreateFingerprint(NormalizedRequest request)
    {
        var source = string.Join('|', request.Securities.Select(TargetKey))
            + "|" + string.Join(',', request.Sections)
            + "|" + string.Join(',', request.ReportPeriods)
            + "|" + string.Join(',', request.Fields)
            + "|" + request.Currency
            + "|" + request.Unit;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(source)))[..24];
    }

    private sealed record NormalizedRequest(
        IReadOnlyList<CapabilityResolvableSecurityTarget> Securities,
        IReadOnlyList<string> Sections,
        IReadOnlyList<string> ReportPeriods,
        IReadOnlyList<string> Fields,
        string? Currency,
        string? Unit);

    private sealed record ResolvedTarget(Security Security, CapabilityCollectionSecurity Identity);

    /// <summary>
    /// ErrorCode is null when all section queries completed, even if every envelope reports
    /// "unavailable".
    /// </summary>
    private sealed record TargetQueryResult(
        ResolvedTarget Target,
        IReadOnlyList<QuoteDataEnvelope<F10Summary, F10SectionSnapshot>> Envelopes,
        string? ErrorCode);
}
