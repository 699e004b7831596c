namespace GalvaRia.Capabilities.Quote
{
    using System;
    using System.Collections.Generic;
    using GalvaRia.Interface.Capabilities;

    /// <summary>
    /// GetAlignedSeriesCapabilityRequest
    /// </summary>
    public sealed class GetAlignedSeriesCapabilityRequest
    {
        /// <summary>
        /// StartDate
        /// </summary>
        [System.ComponentModel.Description("起始日期 yyyyMMdd 或 yyyy-MM-dd，可选")]
        public string? StartDate { get; set; }

        /// <summary>
        /// EndDate
        /// </summary>
        [System.ComponentModel.Description("结束日期 yyyyMMdd 或 yyyy-MM-dd，可选")]
        public string? EndDate { get; set; }

        /// <summary>
        /// ratio 分子 securities 0-based 索引
        /// </summary>
        [System.ComponentModel.Description("可选比值分子证券在 securities 中的 0-based 索引；必须与 ratioDenominatorIndex 同时提供")]
        [System.ComponentModel.DataAnnotations.Range(0, 19)]
        public int? RatioNumeratorIndex { get; set; }

        /// <summary>
        /// ratio 分母 securities 0-based 索引；零分母时 ratio 为 null
        /// </summary>
        [System.ComponentModel.Description("可选比值分母证券在 securities 中的 0-based 索引；零分母时 ratio 为 null")]
        [System.ComponentModel.DataAnnotations.Range(0, 19)]
        public int? RatioDenominatorIndex { get; set; }

        /// <summary>
        /// securities
        /// </summary>
        [System.ComponentModel.DataAnnotations.Required]
        [System.ComponentModel.DataAnnotations.MinLength(2)]
        [System.ComponentModel.DataAnnotations.MaxLength(20)]
        [System.ComponentModel.Description("需要对齐的明确标的，2 到 20 个")]
        public IReadOnlyList<CapabilityResolvableSecurityTarget> Securities { get; set; } = [];

        /// <summary>
        /// period
        /// </summary>
        [System.ComponentModel.DefaultValue("1d")]
        [System.ComponentModel.Description("所有标的共用的 K 线周期，默认 1d")]
        public string Period { get; set; } = "1d";

        /// <summary>
        /// count
        /// </summary>
        [System.ComponentModel.DefaultValue(100)]
        [System.ComponentModel.DataAnnotations.Range(1, 500)]
        [System.ComponentModel.Description("每个标的请求的最大观测数，默认 100，最大 500")]
        public int Count { get; set; } = 100;

        /// <summary>
        /// field
        /// </summary>
        [System.ComponentModel.DefaultValue("close")]
        [System.ComponentModel.Description("对齐字段：open/high/low/close/volume/position，默认 close")]
        public string Field { get; set; } = "close";
    }
}
