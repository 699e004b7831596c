/*
 * Takes an external security list, either as a Block or as a ready list, with a title and an
 * optional security to select.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 外部列表接收能力。
/// </summary>
public interface IExternalSecurityListReceiver
{
    void SetExternalSecuritySource(Block block, string title, Security? selectedSecurity = null);

    void SetExternalSecurities(IReadOnlyList<Security> securities, string title, Security? selectedSecurity = null);

    void ClearExternalSecurities();
}
