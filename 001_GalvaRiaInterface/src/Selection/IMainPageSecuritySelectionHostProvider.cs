/*
 * Exposes the current main-page selection host; it may be null.
 */
namespace GalvaRia.Interface.Selection;

public interface IMainPageSecuritySelectionHostProvider
{
    IMainPageSecuritySelectionHost? CurrentHost { get; }
}
