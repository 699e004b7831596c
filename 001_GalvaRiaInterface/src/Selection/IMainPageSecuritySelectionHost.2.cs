/*
 * Applies a selection on the main page, from a full SecuritySelectionRequest or a bare Security,
 * returning a bool.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 主页面品种选择宿主。
/// </summary>
public interface IMainPageSecuritySelectionHost
{
    bool TryApplyMainPageSecuritySelection(SecuritySelectionRequest request);

    bool TryApplyMainPageSecuritySelection(Security security);
}
