/*
 * Pairs an indicator identifier with a string payload for that indicator.
 */
using System.Text.Json;
using Avalonia.Controls;

namespace GalvaRia.CompositeControl;

internal sealed record IndicatorBacktestBridgeData(
    string IndicatorId,
    string Payload);
