/*
 * Exposes one read-only flag for showing order actions in quote list menus.
 */
namespace GalvaRia.Interface.Quote;

public interface IQuoteListMenuPolicy
{
    bool ShowOrderActions { get; }
}
