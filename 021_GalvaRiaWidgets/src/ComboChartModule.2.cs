/*
 * Creates the combo chart widget, optionally reading two settings from a JSON string. A blank
 * string or any parse failure gives the default widget.
 */
using GalvaRia.Business.Layout;
using System.Text.Json;
using System.Text.Json.Serialization;
using GalvaRia.Interface.Selection;

namespace GalvaRia.Widgets
{
    public sealed class ComboChartModule : ViewableModule
    {
        public override string WidgetKey => Business.WidgetKeys.ComboChart;

        public override Widget CreateWidget()
        {
            return new GalvaRia.Widgets.ComboChart.ComboChartWidget();
        }

        public override Widget CreateWidget(string widgetConfigJson)
        {
            if (string.IsNullOrWhiteSpace(widgetConfigJson))
            {
                return CreateWidget();
            }

            try
            {
                var config = GalvaRia.Util.JsonHelper.DeserializeObjectByString<ComboChartModuleConfig>(widgetConfigJson);
                // A missing config or missing property gives double-click navigation enabled and
                // an empty initial period key.
                var doubleClickEnabled = config?.DoubleClickNavigateToContractEnabled ?? true;
                var initialPeriodKey = config?.InitialPeriodKey ?? string.Empty;
                return new GalvaRia.Widgets.ComboChart.ComboChartWidget(doubleClickEnabled, initialPeriodKey);
            }
            catch
            {
                return CreateWidget();
            }
        }

        private sealed class ComboChartModuleConfig
        {
            [JsonPropertyName("doubleClickNavigateToContractEnabled")]
            public bool? DoubleClickNavigateToContractEnabled { get; set; }

            [JsonPropertyName("initialPeriodKey")]
            public string? InitialPeriodKey { get; set; }
        }
    }
}
