using System;
using System.Collections.Generic;

namespace GalvaRia.Interface.TradeLines;

/// <summary>
/// The Changed event carries the securities whose lines changed, so a chart only redraws those.
/// </summary>
public interface ITradeLineDataSource : IDisposable
{
    /// <summary>
    /// 交易线数据变化
    /// </summary>
    event Action<IReadOnlyCollection<string>>? Changed;

    /// <summary>
    /// 获取交易线数据
    /// </summary>
    /// <param name="security"></param>
    /// <returns></returns>
    IReadOnlyList<TradeLineSnapshot> Get(string? security);
}
