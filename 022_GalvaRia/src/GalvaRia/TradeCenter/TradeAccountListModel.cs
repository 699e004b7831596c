/*
 * Holds a settable list of trade accounts that starts out empty, so reading it never returns null
 * unless the setter assigns null.
 */
using GalvaRia.Model;
using System.Collections.Generic;

namespace GalvaRia.TradeCenter;

public class TradeAccountListModel
{
    public List<TradeAccount> TradeAccounts
    {
        get { return tradeAccounts; }
        set { tradeAccounts = value; }
    }

    private List<TradeAccount> tradeAccounts = new List<TradeAccount>();
}
