/*
 * Quote list menu policy that always hides order actions.
 */
using GalvaRia.Interface.Quote;

namespace GalvaRia.FenvoTix.Desktop.AI;

internal sealed class QuoteListMenuPolicy : IQuoteListMenuPolicy
{
    public bool ShowOrderActions => false;
}
