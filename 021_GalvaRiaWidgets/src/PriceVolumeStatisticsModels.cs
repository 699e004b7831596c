/*
 * Immutable records for one side's average price summary and one turnover bar, carrying display
 * titles, percentages and brush keys.
 */
namespace GalvaRia.Widgets;

internal sealed record PriceVolumeSideSummary(
    string Title,
    double AveragePrice,
    double Volume,
    double Percent,
    string BrushKey);

internal sealed record PriceVolumeTurnoverItem(
    string Title,
    double Volume,
    double Percent,
    double AccentVolume,
    string TextBrushKey,
    string BarBrushKey,
    string AccentBrushKey);
