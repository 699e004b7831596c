/*
 * Input for grouping securities by sector: a collection selector plus an optional taxonomy filter,
 * where an empty list means all taxonomies.
 */
namespace GalvaRia.Capabilities.Market;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;

public sealed class SectorGroupSecuritiesCapabilityRequest
{
    [Required]
    [Description("集合选择器：watchlist 或最多 100 个 explicit securities")]
    public CapabilityCollectionSelector Selector { get; set; } = new();

    /// <summary>
    /// MaxLength(4) matches the four taxonomy names given in the description.
    /// </summary>
    [MaxLength(4)]
    [Description("分类体系过滤；可选 futuresIndustry、stockIndustry、stockConcept、stockRegion，留空表示全部")]
    public IReadOnlyList<string> Taxonomies { get; set; } = Array.Empty<string>();
}
