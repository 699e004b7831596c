/*
 * Declares asynchronous queries for futures basis data: a time series, a distribution and the list
 * of source snapshots. All three take the contract id and an optional spot index id.
 */
using System.Text.Json.Serialization;

namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>
/// 期貨交割基差讀取端口。
/// 補齊市面一般 K 線以外的預估交割基差時間序列：
/// 現貨收盤價 − 合約結算價，僅表示交割時點預估值，不代表即時真實基差。
/// </summary>
public interface IFuturesBasisReadPort
{
    /// <summary>
    /// Only the series query takes a range and a frequency string. Its scope string is nullable, as
    /// in the distribution query.
    /// </summary>
    Task<IReadOnlyList<FuturesSpotBasisPoint>> GetFuturesBasisSeriesAsync(
        long future2024Id,
        long? spotIndexId,
        string? requestedScope,
        string requestedRange,
        string requestedFrequency,
        CancellationToken cancellationToken);

    Task<FuturesBasisDistribution> GetFuturesBasisDistributionAsync(
        long future2024Id,
        long? spotIndexId,
        string? requestedScope,
        CancellationToken cancellationToken);

    /// <summary>
    /// Unlike the other two queries, this one takes no scope argument. Its records serialize under
    /// fixed camelCase JSON names set by JsonPropertyName.
    /// </summary>
    Task<IReadOnlyList<FuturesBasisSourceSnapshot>> GetFuturesBasisSourceSnapshotsAsync(
        long future2024Id,
        long? spotIndexId,
        CancellationToken cancellationToken);
}

/// <summary>futures_basis_source 最小讀取快照。</summary>
public sealed record FuturesBasisSourceSnapshot(
    [property: JsonPropertyName("spotIndexId")] long SpotIndexId,
    [property: JsonPropertyName("spotIndexName")] string SpotIndexName,
    [property: JsonPropertyName("dataSource")] string DataSource,
    [property: JsonPropertyName("isDefault")] bool IsDefault);
