/*
 * Two modes, Buy and Sell; Buy is zero, the default.
 */
namespace GalvaRia.Widgets.OptionProfitChart;

public enum OptionProfitMode
{
    Buy,
    Sell
}
