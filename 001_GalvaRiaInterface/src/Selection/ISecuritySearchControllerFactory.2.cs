using GalvaRia.Interface.Selection;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 统一品种搜索控制器工厂。
/// </summary>
public interface ISecuritySearchControllerFactory
{
    /// <summary>
    /// 创建搜索控制器。
    /// </summary>
    ISecuritySearchController Create(Guid historyScopeId, SecuritySearchPopupPresentation? presentation = null);
}
