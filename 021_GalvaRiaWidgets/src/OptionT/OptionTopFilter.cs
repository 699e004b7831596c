/*
 * Moneyness filter and ranking filter choices; each defaults to its first member.
 */
using GalvaRia.Business;
using GalvaRia.Model;

namespace GalvaRia.Widgets.OptionT;

public enum OptionMoneynessFilter
{
    All,
    InTheMoney,
    OutOfTheMoney
}

public enum OptionTopFilter
{
    None,
    Volume,
    OpenInterest,
    RisePercent,
    FallPercent,
    ImpliedVolatility
}
