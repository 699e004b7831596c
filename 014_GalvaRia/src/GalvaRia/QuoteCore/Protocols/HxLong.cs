using System.Runtime.InteropServices;

namespace GalvaRia.QuoteCore.Protocols;

/// <summary>
/// The 4-byte packed number of hx quote data: bit 31 is the sign, bits 28 to 30 the number of
/// decimal places and bits 0 to 27 the magnitude, so 0x2000_3039 is 123.45. A few raw values are
/// markers instead of numbers; which ones depends on whether the value came in a push or in a
/// response.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public readonly struct HxLong
{
    /// <summary>
    /// Push marker: the value has not changed since the last push.
    /// </summary>
    public const uint PushNoUpdate = 0x8000_0000;

    /// <summary>
    /// Push marker: the value is not available.
    /// </summary>
    public const uint PushBad = 0xFFFF_FFFF;

    /// <summary>
    /// Response markers: the value is not available.
    /// </summary>
    public const uint BadResponse1 = 0x8000_0000;

    public const uint BadResponse2 = 0xFFFF_FFFF;

    /// <summary>
    /// What <see cref="ToDouble"/> gives for <see cref="PushNoUpdate"/> in a push, so callers can
    /// tell "unchanged" from a real value.
    /// </summary>
    public const double PushNoUpdateDouble = double.MaxValue;

    private readonly uint _raw;

    public HxLong(uint raw) => _raw = raw;

    public uint Raw => _raw;

    /// <summary>
    /// True for the markers that carry no value: <see cref="PushBad"/> in a push,
    /// <see cref="BadResponse1"/> and <see cref="BadResponse2"/> in a response.
    /// </summary>
    public bool IsBad(bool isPush) => isPush
        ? _raw == PushBad
        : _raw is BadResponse1 or BadResponse2;

    /// <summary>
    /// The value as a double; NaN for a bad marker and <see cref="PushNoUpdateDouble"/> for an
    /// unchanged push value.
    /// </summary>
    public double ToDouble(bool isPush)
    {
        if (IsBad(isPush))
        {
            return double.NaN;
        }

        if (isPush && _raw == PushNoUpdate)
        {
            return PushNoUpdateDouble;
        }

        double magnitude = _raw & 0x0FFF_FFFF;
        int decimals = (int)((_raw >> 28) & 0x7);
        double value = magnitude / Math.Pow(10, decimals);
        return (_raw & 0x8000_0000) != 0 ? -value : value;
    }
}
