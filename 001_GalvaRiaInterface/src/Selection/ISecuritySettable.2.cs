/*
 * Gives any widget with a settable security property a default selection-receiver implementation.
 * It accepts every source, returns false when Security.IsNullOrBad flags the input, and otherwise
 * stores the security and returns true.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 品种输入 Widget 的统一选择职责。
/// 默认实现接受任意来源的选择，并忽略无效品种。
/// </summary>
public interface ISecuritySettable : ISecuritySelectionReceiver
{
    Security? security { get; set; }

    bool ISecuritySelectionReceiver.CanApplySecuritySelection(SecuritySelectionSource selectionSource)
        => true;

    bool ISecuritySelectionReceiver.TryApplySecuritySelection(
        Security security,
        SecuritySelectionSource selectionSource)
    {
        if (Security.IsNullOrBad(security))
        {
            return false;
        }

        this.security = security;
        return true;
    }
}
