/*
 * Raises InitialSecuritySelectionReady with the Security to select after initial loading.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 初次装载后的延后选中通知。
/// </summary>
public interface IInitialSecuritySelectionObservable
{
    event Action<Security> InitialSecuritySelectionReady;
}
