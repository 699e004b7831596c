using System.Text.Json.Serialization;
using GalvaRia.Interface.Capabilities;

namespace GalvaRia.Capabilities;

/// <summary>
/// 表示 QuoteCollection 能力结果。
/// </summary>
/// <remarks>
/// 该类型只投影 capability result decision required 字段；不定义 Provider error、route、RequestId 或 MCP outer envelope。
/// </remarks>
/// <param name="Status">能力结果状态。</param>
/// <param name="AsOf">结果生成时间。</param>
/// <param name="Source">数据来源投影。</param>
/// <param name="ScopeIdentity">scope identity。</param>
/// <param name="Coverage">coverage。</param>
/// <param name="Collection">报价集合元数据。</param>
/// <param name="Items">报价摘要项。</param>
/// <param name="ItemFailures">项级失败。</param>
/// <param name="Warnings">警告。</param>
public sealed record QuoteCollectionCapabilityResult(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("asOf")] DateTimeOffset AsOf,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("scopeIdentity")] CapabilityCollectionScopeIdentity ScopeIdentity,
    [property: JsonPropertyName("coverage")] CapabilityCollectionCoverage Coverage,
    [property: JsonPropertyName("collection")] CapabilityCollectionInfo Collection,
    [property: JsonPropertyName("items")] IReadOnlyList<CollectionQuoteSummaryItem> Items,
    [property: JsonPropertyName("itemFailures")] IReadOnlyList<CapabilityCollectionItemFailure> ItemFailures,
    [property: JsonPropertyName("warnings")] IReadOnlyList<string> Warnings);
