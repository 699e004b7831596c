/*
 * Contract for filling a trade adapter configuration for a counter type.
 */
using GalvaRia.Model;

namespace App.ConditionalOrder;

internal interface ITradeAdapterConfigurator
{
    void Configure(TradeAdapterCfg cfg, CounterType type);
}
