/*
 * Buy or sell direction; with no All member, zero means Buy.
 */
namespace GalvaRia.CompositeControl.Option
{
    /// <summary>
    /// 期权导航条的买卖方向。
    /// </summary>
    public enum OptionNavigationTradeDirection
    {
        Buy,
        Sell
    }
}
