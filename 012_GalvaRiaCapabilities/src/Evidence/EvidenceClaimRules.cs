/*
 * Checks numeric claims against evidence receipts and grades each claim as verified, unverified or
 * mismatch. TryValidateInput first rejects a malformed batch and names the bad claim. Validate
 * then resolves each evidence id through the caller's lookup and caches the result per id, and
 * Check compares each claim with the single leaf its locator selects. The leaf's number is
 * converted to the claim's unit through the Units table and rounded to the claim's precision, and
 * period, effective time and instrument are compared. Any error makes a claim a mismatch;
 * otherwise any missing item makes it unverified, and the batch takes the worst claim's status.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalvaRia.Interface.Capabilities.Ports;

namespace GalvaRia.Capabilities.Evidence;

internal static class EvidenceClaimRules
{
    /// <summary>
    /// These statuses rank by severity: mismatch outranks unverified, which outranks verified, both
    /// per claim and for the batch.
    /// </summary>
    internal const string Verified = "verified", Unverified = "unverified", Mismatch = "mismatch";
    /// <summary>
    /// Maps a unit label to a canonical unit and a scale. Two labels compare only when their
    /// canonical units match, and the scales convert between them. Keys use ordinal lookup, so they
    /// must match exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, (string Unit, decimal Scale)> Units = new Dictionary<string, (string, decimal)>(StringComparer.Ordinal)
    {
        ["\u5143/\u5428"] = ("CNY/tonne", 1), ["\u5143/\u514b"] = ("CNY/gram", 1), ["USD"] = ("USD", 1), ["CNY"] = ("CNY", 1), ["\u5143"] = ("CNY", 1), ["\u4e07\u5143"] = ("CNY", 10000), ["\u4ebf\u5143"] = ("CNY", 100000000),
        ["\u80a1"] = ("shares", 1), ["\u4e07\u80a1"] = ("shares", 10000), ["\u4ebf\u80a1"] = ("shares", 100000000), ["\u5428"] = ("tonnes", 1), ["\u4e07\u5428"] = ("tonnes", 10000),
        ["%"] = ("percent", 1), ["percent"] = ("percent", 1), ["\u500d"] = ("multiple", 1), ["multiple"] = ("multiple", 1)
    };
    /// <summary>
    /// Needs a leading digit, allows commas after it and an optional fraction with at least one
    /// digit: "1,234.5" passes, while ".5", "1." and "1e3" fail.
    /// </summary>
    private static readonly Regex NumericText = new("^[+-]?\\d[\\d,]*(?:\\.\\d+)?$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Matches frequency or length labels such as "3M" or "annual" rather than a specific period; a
    /// source period like this is never accepted as evidence.
    /// </summary>
    private static readonly Regex GenericPeriod = new("^(?:[1-9]\\d*[smhdwMy]|quarterly|annual|annually|yearly|semiannual|half-yearly|monthly|weekly|daily|日|周|月|季|年)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    /// <summary>
    /// Stops at the first bad claim and reports its index in message, which is null on success. A
    /// batch must hold 1 to 100 claims.
    /// </summary>
    internal static bool TryValidateInput(IReadOnlyList<EvidenceClaim>? claims, out string message)
    {
        if (claims is null or { Count: < 1 or > 100 })
        {
            message = "claims 必须包含 1 到 100 项"; return false;
        }
        for (var i = 0; i < claims.Count; i++)
        {
            var claim = claims[i]; var prefix = $"claims[{i}]";
            if (claim is null || !claim.Value.HasValue)
            {
                message = prefix + ".value 必须是有限数值"; return false;
            }
            // Evidence ids are 1 to 160 characters drawn only from ASCII letters, digits and the
            // characters - . : _.
            if (claim.Reference is null || !IsText(claim.Reference.EvidenceId, 160) || !claim.Reference.EvidenceId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_'))
            {
                message = prefix + ".reference.evidenceId 无效"; return false;
            }
            if (!IsText(claim.Reference.Locator, 1000))
            {
                message = prefix + ".reference.locator 无效"; return false;
            }
            // Optional fields are checked only when present, each with its own length cap under
            // the same IsText rules.
            foreach (var (key, value, max) in new[] { ("unit", claim.Unit, 40), ("period", claim.Period, 120), ("effectiveAt", claim.EffectiveAt, 120), ("instrument", claim.Instrument, 80), ("contractMonth", claim.ContractMonth, 40), ("reportSourceId", claim.ReportSourceId, 160) })
            {
                if (value is not null && !IsText(value, max))
                {
                    message = prefix + "." + key + " 无效"; return false;
                }
            }
        }
        message = null;
        return true;
    }

    /// <summary>
    /// Expects input that passed TryValidateInput, since it reads Reference without null checks.
    /// Unavailable lookups are cached as well, so a repeated id reuses the first result, and
    /// cancellation is checked before each claim.
    /// </summary>
    internal static EvidenceClaimValidationResult Validate(IReadOnlyList<EvidenceClaim> claims, Func<string, ResearchEvidenceLookup> lookup, CancellationToken cancellationToken)
    {
        var cache = new Dictionary<string, ResearchEvidenceLookup>(StringComparer.Ordinal); var checks = new List<EvidenceClaimCheck>();
        for (var i = 0; i < claims.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested(); var claim = claims[i]; var id = claim.Reference.EvidenceId;
            if (!cache.TryGetValue(id, out var found)) { found = lookup(id); cache[id] = found; }
            checks.Add(Check(i, claim, found));
        }
        var status = checks.Any(check => check.Status == Mismatch) ? Mismatch : checks.Any(check => check.Status == Unverified) ? Unverified : Verified;
        // Error and missing codes are merged across claims and deduplicated ordinally, while each
        // check keeps its own lists.
        return new EvidenceClaimValidationResult(status, checks, [.. checks.SelectMany(check => check.Errors).Distinct(StringComparer.Ordinal)], [.. checks.SelectMany(check => check.Missing).Distinct(StringComparer.Ordinal)]);
    }

    private static EvidenceClaimCheck Check(int index, EvidenceClaim claim, ResearchEvidenceLookup found)
    {
        var errors = new List<string>(); var missing = new List<string>(); string? unitStatus = null;
        // Without a receipt nothing can be compared, so the lookup's reason, or a default code, is
        // recorded as missing.
        if (found.Receipt is null) { missing.Add(found.UnavailableReason ?? "trusted_evidence_id_unknown_or_expired"); return Finish(); }
        var locator = claim.Reference.Locator;
        // Locators match exactly; zero or several matching leaves skip both the value and the
        // metadata comparison.
        var leaves = found.Receipt.Leaves.Where(leaf => string.Equals(leaf.Locator, locator, StringComparison.Ordinal)).ToArray();
        if (leaves.Length != 1) missing.Add("locator_missing_or_ambiguous");
        else
        {
            var leaf = leaves[0]; var number = Numeric(leaf.Value); decimal? amount = null;
            // When the source declares no unit, only a claim without a unit is compared, and the
            // raw number is used; a claim unit here counts as an error.
            if (leaf.Unit is null)
            {
                unitStatus = "source_undeclared";
                if (claim.Unit is not null) errors.Add("unit_mismatch");
                else amount = number;
                if (number is null) missing.Add("value_or_unit");
            }
            else if (number is null || claim.Unit is null || !Units.TryGetValue(claim.Unit, out var claimed) || !Units.TryGetValue(leaf.Unit, out var observed))
            {
                missing.Add("value_or_unit");
            }
            else if (claimed.Unit != observed.Unit)
            {
                errors.Add("unit_mismatch");
            }
            else
            {
                // A leaf of 2.5 at scale 100000000 against a claim unit at scale 10000 gives 2.5 ×
                // 100000000 / 10000 = 25000; decimal overflow is recorded as numeric_range.
                try { amount = number.Value * observed.Scale / claimed.Scale; }
                catch (OverflowException) { missing.Add("numeric_range"); }
            }
            if (amount is not null)
            {
                var value = claim.Value!.Value;
                // Trailing zeros are dropped, so 1.50 counts as one decimal, and at most 12 places
                // are kept. A claim of 25000.5 matches an amount of 25000.46, which rounds to
                // 25000.5, but not 25000.44.
                var digits = value.ToString("0.############################", CultureInfo.InvariantCulture);
                var decimals = Math.Min(12, digits.Contains('.') ? digits.Length - digits.IndexOf('.') - 1 : 0);
                if (decimal.Round(amount.Value, decimals, MidpointRounding.AwayFromZero) != value) errors.Add("value_or_sign_mismatch");
            }
            CompareMetadata("period", leaf.Period, claim.Period, errors, missing);
            CompareMetadata("effectiveAt", leaf.EffectiveAt, claim.EffectiveAt, errors, missing);
            CompareMetadata("instrument", leaf.Instrument, claim.Instrument, errors, missing);
            // No contract month is read from the leaf, so a declared month is always reported
            // missing and an absent one passes.
            CompareMetadata("contractMonth", null, claim.ContractMonth, errors, missing);
            // Any report source id on the claim makes the claim a mismatch.
            if (claim.ReportSourceId is not null) errors.Add("report_source_mismatch");
        }
        return Finish();
        // Errors outrank missing items, and unitStatus is set only for leaves that declare no
        // unit.
        EvidenceClaimCheck Finish() => new(index, errors.Count > 0 ? Mismatch : missing.Count > 0 ? Unverified : Verified, errors, missing, unitStatus);
    }

    /// <summary>
    /// A generic source period is always missing. Otherwise a claim silent where the source has a
    /// value is missing, a value absent from the source is missing, and only two differing present
    /// values are a mismatch.
    /// </summary>
    private static void CompareMetadata(string key, string? actual, string? declared, List<string> errors, List<string> missing)
    {
        if (key == "period" && actual is not null && GenericPeriod.IsMatch(actual)) missing.Add(key);
        else if (declared is null) { if (actual is not null) missing.Add(key); }
        else if (actual is null) missing.Add(key);
        else if (!string.Equals(declared, actual, StringComparison.Ordinal)) errors.Add(key + "_mismatch");
    }
    /// <summary>
    /// Returns null for empty or non-matching text. Commas are stripped before invariant parsing,
    /// so "1,2,3" gives 123 and "1,234.5" gives 1234.5.
    /// </summary>
    private static decimal? Numeric(string? value)
    {
        var text = value?.Trim() ?? string.Empty;
        return text.Length > 0 && NumericText.IsMatch(text) && decimal.TryParse(text.Replace(",", string.Empty, StringComparison.Ordinal), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var result) ? result : null;
    }
    /// <summary>
    /// Requires non-blank text of at most max characters, with no control characters, no "://" and
    /// no backslash.
    /// </summary>
    private static bool IsText(string? value, int max) => value is { Length: > 0 } text && text.Length <= max && !string.IsNullOrWhiteSpace(text) && !text.Any(char.IsControl) && !text.Contains("://", StringComparison.Ordinal) && !text.Contains('\\');
}
