/*
 * Declares asynchronous read queries for futures data: paged contract summaries, ranked contracts,
 * and a warehouse receipt summary and history per contract id and scope. The two records here fix
 * their JSON field names through JsonPropertyName.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 期貨讀取端口。提供期貨合約基礎資訊、報價快照、K 線與預估交割基差等受控只讀查詢。
/// </summary>
public interface IFuturesReadPort
{
    /// <summary>
    /// page and pageSize select the results. instrumentType is the only filter and may be null.
    /// </summary>
    Task<IReadOnlyList<FuturesContractSummary>> GetFuturesContractsAsync(
        string? instrumentType,
        int page,
        int pageSize,
        CancellationToken cancellationToken);

    /// <summary>
    /// sortField and sortType are free-form strings, and topCount is the requested list length.
    /// </summary>
    Task<IReadOnlyList<FuturesContractRankItem>> GetFuturesContractRankingsAsync(
        string sortField,
        string sortType,
        int topCount,
        CancellationToken cancellationToken);

    /// <summary>
    /// The nullable return allows a contract and scope to have no summary. The history query below
    /// returns a list instead and adds a limit.
    /// </summary>
    Task<FuturesWarehouseReceiptSummary?> GetFuturesWarehouseReceiptSummaryAsync(
        long future2024Id,
        string requestedScope,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<FuturesWarehouseReceiptPoint>> GetFuturesWarehouseReceiptHistoryAsync(
        long future2024Id,
        string requestedScope,
        int limit,
        CancellationToken cancellationToken);
}

/// <summary>港口庫存明細聚合摘要；不含逐筆註冊倉單、客戶或持有人字串。</summary>
public sealed record FuturesWarehouseReceiptSummary(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("tradeDate")] string TradeDate,
    [property: JsonPropertyName("sourceTimestampMs")] long? SourceTimestampMs,
    [property: JsonPropertyName("receiptCount")] decimal? ReceiptCount,
    [property: JsonPropertyName("quantityUnit")][property: JsonIgnore(Condition = JsonIgnoreCondition.Never)] string? QuantityUnit,
    [property: JsonPropertyName("change")] decimal? Change,
    [property: JsonPropertyName("changeRate")] decimal? ChangeRate,
    [property: JsonPropertyName("change5d")] decimal? Change5d,
    [property: JsonPropertyName("changeRate5d")] decimal? ChangeRate5d,
    [property: JsonPropertyName("handEquivalent")] decimal? HandEquivalent,
    [property: JsonPropertyName("totalPointCount")] int TotalPointCount,
    [property: JsonPropertyName("returnedPointCount")] int ReturnedPointCount,
    [property: JsonPropertyName("sourceUrl")] string? SourceUrl)
{
    /// <summary>
    /// These two properties are expression-bodied, so every instance serializes the same scope and
    /// hand unit. They are not constructor parameters, so callers cannot set them.
    /// </summary>
    [JsonPropertyName("observationScope")] public string ObservationScope => "commodity";
    [JsonPropertyName("handEquivalentUnit")] public string HandEquivalentUnit => "手";
};
/// <summary>
/// Each numeric field is nullable, so a history point may lack its count, change or futures close.
/// </summary>
public sealed record FuturesWarehouseReceiptPoint(
    [property: JsonPropertyName("date")] string Date,
    [property: JsonPropertyName("count")] decimal? Count,
    [property: JsonPropertyName("change")] decimal? Change,
    [property: JsonPropertyName("futuresClose")] decimal? FuturesClose);
