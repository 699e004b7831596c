/*
 * Two option navigation bar views; Standard is the zero default.
 */
namespace GalvaRia.CompositeControl.Option;

/// <summary>
/// 期权导航条复用两种业务视图：全合约浏览和扫描条件编辑。
/// </summary>
public enum OptionNavigationBarMode
{
    Standard,
    Scan
}
