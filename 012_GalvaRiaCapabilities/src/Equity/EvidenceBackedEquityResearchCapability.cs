/*
 * Describes a request for deep-research evidence on one equity and the records that carry that
 * evidence back. The request names the company by keyword, or by code together with market. It
 * also bounds how many full fiscal years and news items to gather, with defaults of 10 and 20.
 * Validation attributes and descriptions stay on the properties. Each evidence record groups
 * fields, and each field ties one string value to a locator under fixed camel-case JSON names.
 */
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace GalvaRia.Capabilities.Equity;

public sealed class GetEquityDeepResearchEvidenceCapabilityRequest
{
    [Description("\u5916\u90e8 AI \u8c03\u7528\u5fc5\u987b\u63d0\u4f9b\u5355\u53ea A \u80a1\u516c\u53f8\u540d\u79f0\u6216\u8bc1\u5238\u5173\u952e\u8bcd")]
    public string? Keyword { get; set; }

    [Description("\u8bc1\u5238\u4ee3\u7801\uff0c\u9700\u914d\u5408 market \u4f7f\u7528")]
    public string? Code { get; set; }

    [Description("\u5e02\u573a\u4ee3\u7801\uff0c\u53ef\u9009\uff1b\u660e\u786e\u77e5\u9053\u5e02\u573a\u65f6\u4e0e code \u4e00\u8d77\u4f20\u5165")]
    public string? Market { get; set; }

    /// <summary>
    /// The default of 10 is the top of the allowed 8 to 10 range, so leaving the property unset
    /// still passes the Range check.
    /// </summary>
    [DefaultValue(10)]
    [System.ComponentModel.DataAnnotations.Range(8, 10)]
    [Description("\u957f\u671f\u8d22\u52a1\u8981\u6c42\u7684\u5b8c\u6574\u8d22\u5e74\u6570\uff0c\u53ea\u80fd\u4e3a 8 \u5230 10\uff0c\u9ed8\u8ba4 10")]
    public int FullYears { get; set; } = 10;

    /// <summary>
    /// Zero is inside the 0 to 50 range, so a caller may ask for no news items at all.
    /// </summary>
    [DefaultValue(20)]
    [System.ComponentModel.DataAnnotations.Range(0, 50)]
    [Description("\u7528\u4e8e\u884c\u4e1a\u9a71\u52a8\u6838\u9a8c\u7684\u76f8\u5173\u8d44\u8baf\u4e0a\u9650\uff0c\u9ed8\u8ba4 20\uff0c\u8bbe\u4e3a 0 \u65f6\u4e0d\u67e5\u8d44\u8baf")]
    public int NewsItems { get; set; } = 20;

    [DefaultValue(false)]
    [Description("\u53ef\u9009\uff0c\u9ed8\u8ba4 false\uff1b\u4e3a true \u65f6\u989d\u5916\u8fd4\u56de sourceEvidenceId\uff0c\u4f9b evidence_validate_claims \u6309\u53f6\u7ea7 locator \u6821\u9a8c\uff0c\u5176\u4f59\u8f93\u51fa\u4e0d\u53d8")]
    public bool IssueEvidenceId { get; set; }
}

/// <summary>
/// Unit, period, effective date and source link are nullable, so a field can carry just its
/// locator, key, label and value.
/// </summary>
public sealed record EquityResearchEvidenceField([property: JsonPropertyName("locator")] string Locator, [property: JsonPropertyName("key")] string Key, [property: JsonPropertyName("label")] string Label, [property: JsonPropertyName("value")] string Value,
    [property: JsonPropertyName("unit")] string? Unit, [property: JsonPropertyName("period")] string? Period, [property: JsonPropertyName("effectiveDate")] string? EffectiveDate, [property: JsonPropertyName("sourceUrl")] string? SourceUrl);

/// <summary>
/// Period, effective date and source link also exist at record level and are nullable, so a field
/// may state its own values or leave them unset.
/// </summary>
public sealed record EquityResearchEvidenceRecord([property: JsonPropertyName("id")] string Id, [property: JsonPropertyName("type")] string Type, [property: JsonPropertyName("label")] string Label, [property: JsonPropertyName("period")] string? Period,
    [property: JsonPropertyName("effectiveDate")] string? EffectiveDate, [property: JsonPropertyName("sourceUrl")] string? SourceUrl,
    [property: JsonPropertyName("fields")] IReadOnlyList<EquityResearchEvidenceField> Fields);
