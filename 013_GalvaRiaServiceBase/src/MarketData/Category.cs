namespace GalvaRia.ServiceBase.MarketData;
/// <summary>
/// 板块主类型枚举
/// </summary>
public enum Category
{
    /// <summary>
    /// No explicit values are given, so members number from 0 in declaration order.
    /// </summary>
    自选股,
    概念,
    地域,
    行业,
    其他
}
