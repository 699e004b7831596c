/*
 * Holds the JSON output records for claim validation, with fixed camelCase property names. The
 * overall result carries a status, one check per claim, and top-level errors and gaps.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Evidence
{
    /// <summary>
    /// UnitStatus defaults to null and is then left out of the JSON, matching the schema where
    /// unitStatus is the only non-required item property.
    /// </summary>
    public sealed record EvidenceClaimCheck(
        [property: JsonPropertyName("index")] int Index,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("errors")] IReadOnlyList<string> Errors,
        [property: JsonPropertyName("missing")] IReadOnlyList<string> Missing,
        [property: JsonPropertyName("unitStatus"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string UnitStatus = null);

    public sealed record EvidenceClaimValidationResult(
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("claims")] IReadOnlyList<EvidenceClaimCheck> Claims,
        [property: JsonPropertyName("errors")] IReadOnlyList<string> Errors,
        [property: JsonPropertyName("gaps")] IReadOnlyList<string> Gaps);
}
