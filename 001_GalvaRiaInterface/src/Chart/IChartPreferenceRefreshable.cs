/*
 * Interface for components that can reload chart preferences.
 */
namespace GalvaRia.Interface.Chart;

public interface IChartPreferenceRefreshable
{
    void RefreshChartPreferences();
}
