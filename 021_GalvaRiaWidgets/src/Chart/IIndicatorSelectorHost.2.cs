/*
 * Exposes the indicator library view to selector code.
 */
using Avalonia.Controls;
using GalvaRia.Widgets.Chart.IndicatorEditor;
using GalvaRia.Widgets.IndicatorSelector;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart;

public interface IIndicatorSelectorHost
{
    IndicatorLibraryView IndicatorSelectorView { get; }
}
