/*
 * Exposes the indicator library view a host provides.
 */
namespace GalvaRia.Widgets.Chart;

public interface IIndicatorSelectorHost
{
    IndicatorLibraryView IndicatorSelectorView { get; }
}
