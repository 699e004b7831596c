/*
 * Enums for why activating an indicator failed and why a raw tick point was rejected. The
 * rejection reasons cover missing, invalid, negative and zero values.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using GalvaRia.Interface.Chart;
using GalvaRia.UI;
using GalvaRia.UI.Themes;
using GalvaRia.Util;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Chart.Controls.Menus;
using GalvaRia.Widgets.Chart.ExternalData;
using GalvaRia.Widgets.Chart.IndicatorEditor;
using GalvaRia.Widgets.IndicatorSelector;
using FuturesCharting.Enums;

namespace GalvaRia.Widgets.Chart;

internal enum IndicatorActivationFailureKind
{
    Unavailable,
    FormulaParseFailed,
    SourceDecryptionFailed,
    EngineUnavailable
}

/// <summary>
/// None is zero, so a default value means no rejection.
/// </summary>
internal enum TickRawPointRejectionReason
{
    None,
    MissingValues,
    MissingLatest,
    InvalidLatest,
    MissingVolume,
    InvalidVolume,
    NegativeVolume,
    ZeroVolume,
}
