/*
 * Applies a SecuritySelectionRequest to the current panel group and returns a bool.
 */
namespace GalvaRia.Interface.Selection;

/// <summary>
/// 当前面板组品种选择宿主。
/// </summary>
public interface IPanelGroupSecuritySelectionHost
{
    bool TryApplyCurrentPanelGroupSecuritySelection(SecuritySelectionRequest request);
}
