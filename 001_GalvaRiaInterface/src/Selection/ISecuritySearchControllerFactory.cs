/*
 * Creates a search controller with its history scoped by the given id, an optional presentation,
 * and the ServerFirst source mode by default.
 */
using System;

namespace GalvaRia.Interface.Selection;

public interface ISecuritySearchControllerFactory
{
    ISecuritySearchController Create(
        Guid historyScopeId,
        SecuritySearchPopupPresentation? presentation = null,
        KeyboardElfSearchSourceMode sourceMode = KeyboardElfSearchSourceMode.ServerFirst);
}
