/*
 * Main-page host that applies a selection from a full request or from a bare security, and returns
 * whether it applied.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface IMainPageSecuritySelectionHost
{
    bool TryApplyMainPageSecuritySelection(SecuritySelectionRequest request);

    bool TryApplyMainPageSecuritySelection(Security security);
}
