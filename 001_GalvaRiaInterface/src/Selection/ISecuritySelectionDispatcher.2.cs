/*
 * Routes a selected security onward; the first overload takes a control and security, with scope
 * defaulting to Auto and source to Unknown, the second a full request.
 */
using Avalonia.Controls;
using GalvaRia.Model;

namespace GalvaRia.Interface.Selection;

/// <summary>
/// 品种统一分发。
/// </summary>
public interface ISecuritySelectionDispatcher
{
    bool Dispatch(Control sourceControl, Security security, SecuritySelectionScopeKind preferredScope = SecuritySelectionScopeKind.Auto, SecuritySelectionSource selectionSource = SecuritySelectionSource.Unknown);

    bool Dispatch(SecuritySelectionRequest request);
}
