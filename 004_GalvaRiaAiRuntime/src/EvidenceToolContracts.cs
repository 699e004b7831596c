using System.Text.Json;

namespace GalvaRia.Ai.Runtime;

/// <summary>
/// Input contracts of the evidence tools. A call that breaks one throws ArgumentException, which
/// the tool hosts report as invalid_request.
/// </summary>
public static class EvidenceToolContracts
{
    private const int DefaultFuturesCount = 30, MaxFuturesCount = 250, MaxKeywordLength = 64, MaxClaims = 50;
    private static readonly string[] ClaimTextFields = ["unit", "period", "effectiveAt", "instrument", "contractMonth", "reportSourceId"];

    /// <summary>
    /// futures_collect_market_evidence: { "keyword": 1–64 characters, "count": optional daily bar
    /// count 1–250, default 30 }. Nothing else may be present.
    /// </summary>
    public static (string Keyword, int Count) ParseFutures(JsonElement args)
    {
        Require(args.ValueKind == JsonValueKind.Object && OnlyKnown(args, "keyword", "count"), "期货证据入参无效。");
        Require(args.TryGetProperty("keyword", out var keywordValue) && keywordValue.ValueKind == JsonValueKind.String
                && keywordValue.GetString()!.Trim() is { Length: > 0 and <= MaxKeywordLength } keyword
                && !keyword.Any(char.IsControl), "期货关键词无效。");
        var count = DefaultFuturesCount;
        if (args.TryGetProperty("count", out var countValue))
            Require(countValue.ValueKind == JsonValueKind.Number && countValue.TryGetInt32(out count) && count is >= 1 and <= MaxFuturesCount, "日线数量无效。");
        return (keywordValue.GetString()!.Trim(), count);
    }

    /// <summary>
    /// research_validate: { "claims": 1–50 objects }. Each claim has "reference" { "evidenceId",
    /// "locator" } (non-empty strings), a numeric "value" and optional string fields unit, period,
    /// effectiveAt, instrument, contractMonth and reportSourceId; nothing else.
    /// </summary>
    public static JsonElement[] ParseClaims(JsonElement args)
    {
        Require(args.ValueKind == JsonValueKind.Object && OnlyKnown(args, "claims"), "研究声明列表无效。");
        Require(args.TryGetProperty("claims", out var claims) && claims.ValueKind == JsonValueKind.Array
                && claims.GetArrayLength() is >= 1 and <= MaxClaims, "研究声明列表无效。");
        var result = new JsonElement[claims.GetArrayLength()];
        var index = 0;
        foreach (var claim in claims.EnumerateArray())
        {
            Require(claim.ValueKind == JsonValueKind.Object
                    && OnlyKnown(claim, ["reference", "value", .. ClaimTextFields])
                    && claim.TryGetProperty("reference", out var reference) && reference.ValueKind == JsonValueKind.Object
                    && OnlyKnown(reference, "evidenceId", "locator")
                    && NonEmptyText(reference, "evidenceId", 128) && NonEmptyText(reference, "locator", 512)
                    && claim.TryGetProperty("value", out var value) && value.ValueKind == JsonValueKind.Number
                    && ClaimTextFields.All(field => !claim.TryGetProperty(field, out var text) || text.ValueKind == JsonValueKind.String),
                "研究声明无效。");
            result[index++] = claim.Clone();
        }
        return result;
    }

    public static void Require(bool condition, string message)
    {
        if (!condition) throw new ArgumentException(message);
    }

    /// <summary>
    /// Every property name is one of <paramref name="names"/> and none appears twice.
    /// </summary>
    private static bool OnlyKnown(JsonElement value, params string[] names)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        return value.EnumerateObject().All(property => names.Contains(property.Name, StringComparer.Ordinal) && seen.Add(property.Name));
    }

    private static bool NonEmptyText(JsonElement value, string name, int maxLength)
        => value.TryGetProperty(name, out var text) && text.ValueKind == JsonValueKind.String
           && text.GetString() is { Length: > 0 } s && s.Length <= maxLength && !s.Any(char.IsControl);
}
