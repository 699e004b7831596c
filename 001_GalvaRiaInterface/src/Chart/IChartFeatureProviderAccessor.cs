/*
 * Interface that returns a feature provider of the requested type, or null.
 */
namespace GalvaRia.Interface.Chart;

public interface IChartFeatureProviderAccessor
{
    T? GetFeatureProvider<T>() where T : class;
}
