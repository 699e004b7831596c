/*
 * Event data that carries an indicator catalog snapshot and a reason text; both are set once in
 * the constructor and cannot change afterwards.
 */
using System;

namespace GalvaRia.Model.Indicator;

/// <summary>
/// 指标目录变化事件参数。
/// </summary>
public sealed class IndicatorCatalogChangedEventArgs : EventArgs
{
    public IndicatorCatalogChangedEventArgs(IndicatorCatalogSnapshot snapshot, string reason)
    {
        Snapshot = snapshot;
        Reason = reason;
    }

    public IndicatorCatalogSnapshot Snapshot { get; }
    public string Reason { get; }
}
