/*
 * Moneyness filter choices; All is the zero value and so the default.
 */
namespace GalvaRia.CompositeControl.Option
{
    /// <summary>
    /// 期权导航条的实值/虚值筛选。
    /// </summary>
    public enum OptionNavigationMoneyness
    {
        All,
        InTheMoney,
        OutOfTheMoney
    }
}
