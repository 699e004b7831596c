namespace GalvaRia.Business.TradeDayAndTimeManager;

/// <summary>
/// 夏令时配置信息
/// </summary>
public class DayLightInfo
{
    /// <summary>
    /// 夏令时开始时间
    /// </summary>
    public string Start;

    /// <summary>
    /// 夏令时结束时间
    /// </summary>
    public string End;

    /// <summary>
    /// 与冬令时差距时间
    /// </summary>
    public int Offset;
}
