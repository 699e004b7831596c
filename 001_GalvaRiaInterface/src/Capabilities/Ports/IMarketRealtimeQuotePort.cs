namespace GalvaRia.Interface.Capabilities.Ports;

/// <summary>实时行情端口。</summary>
public interface IMarketRealtimeQuotePort
{
    /// <summary>获取原始事实快照。</summary>
    /// <param name="securities">标的快照。</param>
    /// <param name="cancellationToken">取消令牌。</param>
    /// <returns>事实快照。</returns>
    Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsAsync(
        IReadOnlyList<MarketSecuritySnapshot> securities,
        CancellationToken cancellationToken = default);

    /// <summary>获取包含运行时流动性摘要的快照。</summary>
    Task<IReadOnlyList<MarketRealtimeSnapshot>> GetSnapshotsWithLiquidityAsync(
        IReadOnlyList<MarketSecuritySnapshot> securities,
        CancellationToken cancellationToken = default)
        => GetSnapshotsAsync(securities, cancellationToken);
}
