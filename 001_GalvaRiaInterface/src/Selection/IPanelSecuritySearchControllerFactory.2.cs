/*
 * Builds a panel search controller around the handler that receives its chosen securities.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 面板级搜索控制器工厂。
/// </summary>
public interface IPanelSecuritySearchControllerFactory
{
    IPanelSecuritySearchController Create(IPanelSecuritySearchSelectionHandler selectionHandler);
}
