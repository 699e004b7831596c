/*
 * Gives the current main-page selection host, or null when there is none.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 当前主页面品种选择宿主提供器。
/// </summary>
public interface IMainPageSecuritySelectionHostProvider
{
    IMainPageSecuritySelectionHost? CurrentHost { get; }
}
