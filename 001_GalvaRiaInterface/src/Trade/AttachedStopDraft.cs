/*
 * Describes one attached stop by tick offsets, trigger prices and a dynamic tracking unit.
 */
namespace GalvaRia.Interface.Trade;

using GalvaRia.Model.Models;

public sealed class AttachedStopDraft
{
    public StopOrderType StopOrderType { get; set; }

    public int LossTicks { get; set; }

    public int ProfitTicks { get; set; }

    public double LossTriggerPrice { get; set; }

    public double ProfitTriggerPrice { get; set; }

    public double DynamicTrackUnit { get; set; }

    /// <summary>
    /// Any stop type except None counts as enabled, so setting None turns the stop off without
    /// clearing the other values.
    /// </summary>
    public bool IsEnabled => this.StopOrderType != StopOrderType.None;
}
