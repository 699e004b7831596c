/*
 * Grades each claim in a JSON argument set against the evidence receipts of one run as verified,
 * unverified or mismatch. Validate picks the single receipt for the claim's evidence id and run.
 * Resolve then locates the claimed value in that receipt's data and gathers the string and number
 * fields around it. The claim's value, unit, period, instrument and report source are compared
 * with those fields. Claim results roll up into one status plus deduplicated error and gap lists.
 */
using System.Globalization; using System.Text.Json; using System.Text.RegularExpressions;
namespace GalvaRia.Ai.Runtime;
public static class ResearchValidationRules
{
    // Timeout prevents user-controlled regex input from stalling the authorized validator.
    private static bool Match(string value, string pattern) => Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase|RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// A null or blank runId matches no receipt, so every claim then ends unverified with
    /// trusted_evidence_missing. An empty claim array yields verified with empty lists.
    /// </summary>
    public static ResearchValidationResult Validate(JsonElement arguments, string? runId, IReadOnlyList<ResearchEvidenceReceipt> receipts, CancellationToken token = default)
    {
        var checks = new List<ResearchClaimCheck>();
        var claims = EvidenceToolContracts.ParseClaims(arguments);
        // The whole receipt set is budgeted before any claim is checked: at most 100 receipts and
        // 4,194,304 bytes of serialized data in total.
        EvidenceToolContracts.Require(receipts.Count <= 100 && receipts.Sum(receipt => JsonSerializer.SerializeToUtf8Bytes(receipt.Data).LongLength) <= 4_194_304, "可信回执超出预算。");
        for(var index=0;index<claims.Length;index++)
        {
            token.ThrowIfCancellationRequested();
            var claim=claims[index]; var errors = new List<string>(); var missing=new List<string>(); string? unitStatus=null;
            // Errors outrank gaps, so a claim with any error is mismatch. Every early exit calls
            // Add before continue, which keeps one check per claim.
            void Add() => checks.Add(new ResearchClaimCheck(index, errors.Count > 0 ? "mismatch" : missing.Count > 0 ? "unverified" : "verified", errors, missing, unitStatus));
            var id = claim.GetProperty("reference").GetProperty("evidenceId").GetString(); var locator = claim.GetProperty("reference").GetProperty("locator").GetString();
            var match = receipts.Where(receipt => receipt.EvidenceId == id && receipt.RunId == runId && !string.IsNullOrWhiteSpace(runId)).ToArray();
            // Same id from another run/session or an ambiguous pair is unusable evidence.
            if (match.Length != 1){missing.Add(match.Length > 1 ? "evidence_id_ambiguous" : "trusted_evidence_missing"); Add(); continue;}
            var receipt = match[0]; if(receipt.UnavailableReason is { } reason){missing.Add(reason);Add();continue;}
            if(receipt.Kind is not("data" or "report")){missing.Add("not_financial_evidence");Add();continue;}
            // Resolve a claimed JSON Pointer or the receipt's sole allowed value; plausible extra values fail closed.
            var fields = Resolve(receipt.Data,locator, out var value,receipt.ExactLocatorsOnly);
            // Resolve leaves value as a default JsonElement, whose kind is Undefined, when the
            // locator finds zero or several targets or the target lacks a value property.
            if(value.ValueKind==JsonValueKind.Undefined){missing.Add("locator_missing_or_ambiguous");Add();continue;}
            var sourceUnit=Text(fields,"unit"); var series=Numeric(value);
            var unit = claim.TryGetProperty("unit", out var suppliedUnit) ? suppliedUnit.GetString() : null;
            decimal? normalized = null;
            // Units by case: a non-string, non-null unit field is a gap. A source with no unit
            // accepts the raw value only if the claim omits a unit too. Otherwise both labels must
            // be in Units with one dimension key, and the value is rescaled, e.g. 12.5 万元 claimed
            // in 元 gives 12.5 × 10,000 / 1 = 125,000.
            if(sourceUnit is null && fields.TryGetValue("unit", out var presentUnit) && presentUnit.ValueKind!=JsonValueKind.Null) missing.Add("value_or_unit");
            else if(sourceUnit is null) { unitStatus="source_undeclared"; if(unit is not null) errors.Add("unit_mismatch"); else normalized=series; if(series is null) missing.Add("value_or_unit"); }
            else if(series is null || unit is null || !Units.TryGetValue(unit,out var claimed) || !Units.TryGetValue(sourceUnit,out var expected))
                missing.Add("value_or_unit");
            else if(claimed.Key!=expected.Key) errors.Add("unit_mismatch");
            else
                try { normalized = series.Value*expected.Factor/claimed.Factor; }
            catch(OverflowException){ missing.Add("numeric_range"); }
            // The supplied value's decimal places, with trailing zeros trimmed and capped at 12,
            // set the rounding, e.g. normalized 1.2345 passes against 1.23 but fails against 1.24.
            if(normalized is { } finiteNormalized)
                try
                {
                    var supplied=claim.GetProperty("value").GetDecimal();
                    var rendered=supplied.ToString("0.############################",CultureInfo.InvariantCulture);
                    var suppliedScale=Math.Min(12,rendered.Contains('.')?rendered.Length-rendered.IndexOf('.')-1:0);
                    if(decimal.Round(finiteNormalized,suppliedScale,MidpointRounding.AwayFromZero)!=supplied) errors.Add("value_or_sign_mismatch");
                } catch(OverflowException){ missing.Add("numeric_range"); }
            foreach(var key in new[]{"period","effectiveAt","instrument","contractMonth"}){
                var actual=Text(fields,key); if(key=="instrument" && actual is null) actual=Text(fields,"thscode")??Text(fields,"resolvedCode")??Text(fields,"code");
                var supplied=claim.TryGetProperty(key,out var claimedField) ? claimedField.GetString() : null;
                // A source period that is only a frequency, such as 1d or quarterly, names no
                // concrete period, so it is a gap whatever the claim says.
                if(key=="period" && actual is not null && Match(actual,@"^(?:[1-9]\d*[smhdwMy]|quarterly|annual|annually|yearly|semiannual|half-yearly|monthly|weekly|daily|日|周|月|季|年)$")) missing.Add("period");
                else if(supplied is null) { if(actual is not null) missing.Add(key); }
                else if(actual is null) missing.Add(key);
                else if(supplied!=actual) errors.Add(key+"_mismatch");
            }
            // A report must both be the verified source and supply that exact id to become citable.
            if (receipt.Kind=="report" && (!receipt.ReportSourceVerified || string.IsNullOrWhiteSpace(receipt.ReportSourceId))) missing.Add("report_source_unverified");
            // A claimed reportSourceId conflicts with any non-report receipt; against a report it
            // is compared only when the receipt holds a verified id.
            if(claim.TryGetProperty("reportSourceId",out var claimedReport)){if(receipt.Kind!="report")errors.Add("report_source_mismatch");else if(receipt.ReportSourceId is not null&&receipt.ReportSourceVerified&&claimedReport.GetString()!=receipt.ReportSourceId)errors.Add("report_source_mismatch");}
            Add();
        }
        // The overall status is the worst claim status, and codes are merged with ordinal
        // deduplication.
        return new(checks.Any(check => check.status == "mismatch") ? "mismatch" : checks.Any(check => check.status == "unverified") ? "unverified" : "verified", checks, checks.SelectMany(check => check.errors).Distinct(StringComparer.Ordinal).ToArray(), checks.SelectMany(check => check.missing).Distinct(StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// Labels sharing a dimension key convert by factor ratio. Different keys, USD and CNY
    /// included, never convert and yield unit_mismatch, and ordinal lookup needs exact labels.
    /// </summary>
    private static readonly IReadOnlyDictionary<string,(string Key, decimal Factor)> Units = new Dictionary<string,(string Key, decimal Factor)>(StringComparer.Ordinal){["元/吨"]=("CNY/tonne",1m),["元/克"]=("CNY/gram",1m),["USD"]=("USD",1m),["CNY"]=("CNY",1m),["元"]=("CNY",1m),["万元"]=("CNY",10_000m),["亿元"]=("CNY",100_000_000m),["股"]=("shares",1m),["万股"]=("shares",10_000m),["亿股"]=("shares",100_000_000m),["吨"]=("tonnes",1m),["万吨"]=("tonnes",10_000m),["%"]=("percent",1m),["percent"]=("percent",1m),["倍"]=("multiple",1m),["multiple"]=("multiple",1m)};
    private static Dictionary<string,JsonElement> Resolve(JsonElement data, string locator, out JsonElement value, bool exactLocatorsOnly)
    {
        var fields = new Dictionary<string,JsonElement>(StringComparer.Ordinal); value = default;
        // Marker mode applies to locators without a leading slash, and to all locators when
        // exactLocatorsOnly is set, so a pointer-like string is then matched literally.
        if(exactLocatorsOnly || !locator.StartsWith('/'))
        {
            var matches=new List<JsonElement>(); Find(data,0); if(matches.Count!=1)return fields; data=matches[0]; if(!data.TryGetProperty("value",out value))return fields; Add(data,fields);return fields;
            void Find(JsonElement node, int depth)
            {
                if(depth>32)return;
                // Children of a matching object are still searched, so a nested duplicate marker
                // makes the locator ambiguous.
                if(node.ValueKind==JsonValueKind.Object){if(node.TryGetProperty("locator",out var marker)&&marker.ValueKind==JsonValueKind.String&&marker.GetString()==locator)matches.Add(node); foreach(var property in node.EnumerateObject())Find(property.Value,depth+1);}
                else if(node.ValueKind==JsonValueKind.Array)foreach(var item in node.EnumerateArray())Find(item,depth+1);
            }
        }
        var node=data; var chain=new List<JsonElement>();
        // Tokens unescape ~1 before ~0. An object step needs exactly one property of that name,
        // and an array step needs a canonical in-range index, so 01, +1 or -1 fail.
        foreach(var encoded in locator[1..].Split('/')) { chain.Add(node); var key=encoded.Replace("~1","/").Replace("~0","~"); if(node.ValueKind==JsonValueKind.Object){var matches=node.EnumerateObject().Where(property=>property.Name==key).ToArray(); if(matches.Length!=1)return fields; node=matches[0].Value;} else if(node.ValueKind==JsonValueKind.Array&&int.TryParse(key,NumberStyles.None,CultureInfo.InvariantCulture,out var index)&&index>=0&&index<node.GetArrayLength()&&index.ToString(CultureInfo.InvariantCulture)==key) node=node[index]; else return fields; }
        if(node.ValueKind==JsonValueKind.Object){if(!node.TryGetProperty("value",out value))return fields;Add(node,fields);} else value=node;
        // Scopes are added from nearest to root and TryAdd keeps the first entry, so a row's own
        // period overrides the root's while a unit declared only at the root still applies.
        foreach(var scope in chain.AsEnumerable().Reverse())Add(scope,fields);
        return fields;
    }
    private static void Add(JsonElement node, Dictionary<string,JsonElement> fields){if(node.ValueKind != JsonValueKind.Object) return;foreach(var property in node.EnumerateObject())if(property.Value.ValueKind is JsonValueKind.String or JsonValueKind.Number||property.Name=="unit") fields.TryAdd(property.Name,property.Value);}    private static string? Text(Dictionary<string,JsonElement> fields,string key)=>fields.TryGetValue(key,out var value)&&value.ValueKind==JsonValueKind.String?value.GetString():null;
    /// <summary>
    /// Numeric strings may have a sign, comma grouping and a fraction, so 1,234.5 becomes 1234.5.
    /// Exponents or other text yield null.
    /// </summary>
    private static decimal? Numeric(JsonElement value)=>value.ValueKind==JsonValueKind.Number&&value.TryGetDecimal(out var number)?number:value.ValueKind==JsonValueKind.String&&value.GetString() is { } text&&Match(text.Trim(),@"^[+-]?\d[\d,]*(?:\.\d+)?$")&&decimal.TryParse(text.Replace(",",""),NumberStyles.AllowLeadingSign|NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out var parsed)?parsed:null;
}
