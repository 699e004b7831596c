/*
 * Builds the heatmap display settings sent to web pages, pairing the current rise/fall calculation
 * mode as a lowercase token with a process-wide revision number. Capturing reads the revision as
 * it stands, while advancing increments it first.
 */
namespace GalvaRia.CompositeControl;

/// <summary>
/// 行业热力图显示设置协议的唯一生产者。
/// </summary>
public static class GalvaRiaSectorHeatmapDisplaySettingsProtocol
{
    /// <summary>
    /// Shared by all callers; it starts at 0, so captures taken before any Advance report revision
    /// 0.
    /// </summary>
    private static long _revision;

    /// <summary>
    /// 读取当前进程的热力图显示设置快照。
    /// </summary>
    public static GalvaRiaSectorHeatmapDisplaySettings CaptureCurrent()
        => Create(Volatile.Read(ref _revision));

    /// <summary>
    /// 推进当前进程的热力图显示设置修订序号。
    /// </summary>
    public static GalvaRiaSectorHeatmapDisplaySettings Advance()
        => Create(Interlocked.Increment(ref _revision));

    /// <summary>
    /// Any mode outside the three listed values throws instead of producing an unknown token.
    /// </summary>
    internal static string MapMode(GalvaRia.Model.Models.RiseFallModeType mode)
        => mode switch
        {
            GalvaRia.Model.Models.RiseFallModeType.SettlementPrice => "settlement",
            GalvaRia.Model.Models.RiseFallModeType.ClosingPrice => "close",
            GalvaRia.Model.Models.RiseFallModeType.OpenPrice => "open",
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, "未知的涨跌幅计算方式。")
        };

    private static GalvaRiaSectorHeatmapDisplaySettings Create(long revision)
        => new(MapMode(GalvaRia.ServiceBase.MarketData.RiseType.ShowRiseType), revision);
}
