/*
 * Declares a hook that applies stable login materials to an adapter configuration for each counter
 * type.
 */
using GalvaRia.Model;

namespace GalvaRia.TradeCenter;

internal interface ITradeLoginMaterialProvider
{
    void ApplyStableMaterials(TradeAdapterCfg adapterCfg, CounterType counterType);
}
