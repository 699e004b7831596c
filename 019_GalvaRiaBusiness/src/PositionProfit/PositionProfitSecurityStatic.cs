/*
 * Holds one symbol's daily base prices, which are NaN when unparsed, together with its trade
 * coefficient and option flag.
 */
namespace GalvaRia.Business.PositionProfit;

/// <summary>
///     单个标的的日内基准：prevClose / preSettlement 与合约乘数。
/// </summary>
public sealed class PositionProfitSecurityStatic
{
    public double PrevClose { get; init; } = double.NaN;

    public double PreSettlement { get; init; } = double.NaN;

    public double Multiplier { get; init; }

    public bool IsOption { get; init; }
}
