/*
 * Sets a Kc9 adapter config's License from the router's simulation Windows login material; null
 * configs and other counter types return unchanged.
 */
using GalvaRia.ServiceBase.Kc9Routing;

namespace GalvaRia.TradeCenter
{
	internal sealed class Kc9TradeLoginMaterialProvider : ITradeLoginMaterialProvider
	{
		public void ApplyStableMaterials(GalvaRia.Model.TradeAdapterCfg adapterCfg, GalvaRia.Model.CounterType counterType)
		{
			if (adapterCfg == null || counterType != GalvaRia.Model.CounterType.Kc9)
				return;

			// Replaces any License value already set.
			adapterCfg.License = Kc9Router.GetTradeLoginMaterial(Kc9TradeLoginMaterialKind.SimulationWindowsLicense);
		}
	}
}
