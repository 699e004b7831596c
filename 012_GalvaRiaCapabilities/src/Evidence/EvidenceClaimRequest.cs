/*
 * Describes the input for the evidence_validate_claims capability. The request holds a list of
 * claims. Each claim pairs a nullable decimal value and optional unit, period, effective time,
 * instrument, contract month and report source with a reference that names evidence by ID and leaf
 * locator. The data annotations declare which fields are required and bound string lengths and the
 * list size.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace GalvaRia.Capabilities.Evidence
{
    public sealed class ValidateEvidenceClaimsCapabilityRequest
    {
        /// <summary>
        /// On a list, MinLength and MaxLength bound the item count, so an empty list or one with
        /// more than 100 claims breaks the annotations.
        /// </summary>
        [Required]
        [MinLength(1)]
        [MaxLength(100)]
        [Description("待校验的结构化数值声明，1 到 100 项；不校验自由正文")]
        public List<EvidenceClaim> Claims { get; set; }
    }

    public sealed class EvidenceClaim
    {
        /// <summary>
        /// The value is nullable so that Required can detect an omitted number, since Required on a
        /// non-nullable decimal would always pass with a default of 0.
        /// </summary>
        [Required]
        [Description("明确映射的数值；按声明的小数精度校验，最多 12 位")]
        public decimal? Value { get; set; }

        [MaxLength(40)]
        [Description("可选单位；省略或 null 表示不声明。来源也未声明时只比较原值，unitStatus=source_undeclared，不代表单位已验证；来源声明了单位而声明未给出时返回 unverified")]
        public string Unit { get; set; }

        [MaxLength(120)]
        [Description("可选期间，须与证据叶字段的 period 完全一致")]
        public string Period { get; set; }

        [MaxLength(120)]
        [Description("可选生效时点，须与证据叶字段的 effectiveAt 完全一致")]
        public string EffectiveAt { get; set; }

        [MaxLength(80)]
        [Description("可选标的，须与证据叶字段的 instrument 完全一致")]
        public string Instrument { get; set; }

        [MaxLength(40)]
        [Description("可选合约月份；证据未声明时返回 unverified")]
        public string ContractMonth { get; set; }

        [MaxLength(160)]
        [Description("可选报告来源 ID；当前可信回执均为数据证据，声明后返回 report_source_mismatch")]
        public string ReportSourceId { get; set; }

        /// <summary>
        /// Without a reference there is no evidence ID and locator to look the claim up against.
        /// </summary>
        [Required]
        [Description("引用的证据：evidenceId 为取证结果的 sourceEvidenceId，locator 为其叶级 locator")]
        public EvidenceClaimReference Reference { get; set; }
    }

    public sealed class EvidenceClaimReference
    {
        [Required]
        [MinLength(1)]
        [MaxLength(160)]
        [Description("futures_get_market_evidence 或 equity_get_deep_research_evidence 签发的 sourceEvidenceId")]
        public string EvidenceId { get; set; }

        [Required]
        [MinLength(1)]
        [MaxLength(1000)]
        [Description("取证结果中的叶级 locator，须精确匹配")]
        public string Locator { get; set; }
    }
}
