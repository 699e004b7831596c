/*
 * Five navigation bar dimensions; Moneyness, OptionType and TradeDirection each have value enums.
 */
namespace GalvaRia.CompositeControl.Option
{
    /// <summary>
    /// 期权导航条的筛选维度。
    /// </summary>
    public enum OptionNavigationDimension
    {
        Kind,
        Month,
        OptionType,
        Moneyness,
        TradeDirection
    }
}
