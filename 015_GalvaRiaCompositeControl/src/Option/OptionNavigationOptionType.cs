/*
 * Call and put filter choices; All is the zero value and so the default.
 */
namespace GalvaRia.CompositeControl.Option
{
    /// <summary>
    /// 期权导航条的认购/认沽筛选。
    /// </summary>
    public enum OptionNavigationOptionType
    {
        All,
        Call,
        Put
    }
}
