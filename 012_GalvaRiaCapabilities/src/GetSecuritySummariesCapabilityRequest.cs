using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

/// <summary>
/// Request of quote_get_security_summaries. Page and PageSize page the frozen, quoted targets;
/// GetSecuritySummariesCapability rejects a page below 1 or a page size outside 1 to 100.
/// </summary>
public sealed class GetSecuritySummariesCapabilityRequest
{
    [Required]
    [Description("集合选择器：watchlist 或最多 100 个 explicit securities")]
    public CapabilityCollectionSelector Selector { get; set; } = new();

    [DefaultValue(1)]
    [Description("页码，从 1 开始")]
    public int Page { get; set; } = 1;

    [DefaultValue(100)]
    [Description("单页条数，默认 100，最大 100")]
    public int PageSize { get; set; } = 100;
}
