/*
 * Callback a plugin raises to send an event type and its args to the host.
 */
namespace GalvaRia.Interface.Chart;

public delegate void ChartNotifyHostHandler(IChartPlugin sender, ChartEventType type, ChartEventArgs args);
