namespace GalvaRia.Interface.Selection;

/// <summary>
/// 接收实时行情推送的最新价。
/// </summary>
public interface IRealtimeTrendSink
{
    /// <summary>
    /// 记录收到的最新价与参考价。
    /// </summary>
    void OnRealtimeTick(double latestPrice, double referencePrice);

    /// <summary>
    /// 带行情时间的重载，行情时间不参与处理。
    /// </summary>
    void OnRealtimeTick(double latestPrice, double referencePrice, object? rawQuoteTime) =>
        OnRealtimeTick(latestPrice, referencePrice);
}
