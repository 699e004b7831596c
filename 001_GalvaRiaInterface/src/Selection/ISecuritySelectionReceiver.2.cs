/*
 * Receives synced securities: CanApplySecuritySelection tells whether a source is accepted, and
 * TryApplySecuritySelection applies a security from it.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 接收外部同步的品种。
/// </summary>
public interface ISecuritySelectionReceiver
{
    bool CanApplySecuritySelection(SecuritySelectionSource selectionSource);

    bool TryApplySecuritySelection(Security security, SecuritySelectionSource selectionSource);
}
