/*
 * Builds a selection request from a selected security and its source, and can move focus to its
 * list.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface ISecuritySelectionContextSource
{
    SecuritySelectionRequest CaptureSelectionContext(Security selected, SecuritySelectionSource source);

    bool TryFocusList();
}
