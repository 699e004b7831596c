/*
 * Sets what activating a grid row does: open the quotation page or nothing.
 */
namespace GalvaRia.Interface.Selection;

public enum GridRowActivateBehavior
{
    GoToQuotationPage,
    None,
}
