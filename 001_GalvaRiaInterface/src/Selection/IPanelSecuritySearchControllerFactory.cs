/*
 * Creates a panel search controller that reports picked securities to the given handler.
 */
namespace GalvaRia.Interface.Selection;

public interface IPanelSecuritySearchControllerFactory
{
    IPanelSecuritySearchController Create(IPanelSecuritySearchSelectionHandler selectionHandler);
}
