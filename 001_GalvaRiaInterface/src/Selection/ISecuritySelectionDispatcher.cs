/*
 * Routes a security selection either from a source control, with scope and source defaulting to
 * Auto and Unknown, or from a prepared request.
 */
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

public interface ISecuritySelectionDispatcher
{
    bool Dispatch(
        Control sourceControl,
        Security security,
        SecuritySelectionScopeKind preferredScope = SecuritySelectionScopeKind.Auto,
        SecuritySelectionSource selectionSource = SecuritySelectionSource.Unknown);

    bool Dispatch(SecuritySelectionRequest request);
}
