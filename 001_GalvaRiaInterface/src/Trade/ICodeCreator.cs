/*
 * Builds a code object from a code string and either a futures exchange or a market.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.Trade;

public interface ICodeCreator
{
    public ICodeF GetCode_F(string code, Exchange_F exchange_F);

    public ICodeF GetCode_F(string code, Market market);
}
