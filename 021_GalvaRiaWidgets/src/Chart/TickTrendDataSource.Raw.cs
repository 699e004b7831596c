/*
 * Raw tick rejection reasons; None is the default.
 */
namespace GalvaRia.Widgets.Chart;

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
