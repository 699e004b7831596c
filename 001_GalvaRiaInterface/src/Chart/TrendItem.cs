namespace GalvaRia.Interface.Chart;

/// <summary>
/// 가격 궤적의 점 항목을 표현하는 레코드다.
/// </summary>
public record TrendItem(
    DateTime Time,
    double Price,
    double AveragePrice,
    double Volume,
    double CumulativeVolume,
    double Position = 0.0,
    double TransactionCount = 0.0,
    double LeadBarValue = double.NaN,
    double QzxVolume = 0.0,
    IReadOnlyDictionary<uint, double>? RawFieldValues = null)
    : ITimeSeriesItem
{
    /// <summary>
    /// 该点所属证券的每手股数（对比模式下各证券可能不同）；0 表示未设置，由使用方按当前证券回退。
    /// </summary>
    public uint ShareCountPerUnit { get; init; }
}
