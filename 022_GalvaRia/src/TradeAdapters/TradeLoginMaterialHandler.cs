/*
 * For Kc9 counters only, sets the adapter configuration's License to the simulation Windows login
 * material from the Kc9 router; other counter types and a null configuration are left untouched.
 */
using GalvaRia.ServiceBase.Kc9Routing;
using GalvaRia.TradeAdapter;

namespace TradeAdapters
{
    internal sealed class TradeLoginMaterialHandler : App.ConditionalOrder.ITradeAdapterConfigurator
    {
        public void Configure(GalvaRia.Model.TradeAdapterCfg tradeAdapterCfg, GalvaRia.Model.CounterType counterType)
        {
            if (tradeAdapterCfg == null || counterType != GalvaRia.Model.CounterType.Kc9)
            {
                return;
            }

            tradeAdapterCfg.License = Kc9Router.GetTradeLoginMaterial(Kc9TradeLoginMaterialKind.SimulationWindowsLicense);
        }
    }
}
