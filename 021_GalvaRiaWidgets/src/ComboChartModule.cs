/*
 * Creates ComboChartWidget instances, optionally configured from a JSON string. Empty or
 * whitespace JSON gives a default widget. Deserialization failure or any exception during
 * construction also falls back to the default widget, with no logging. Absent JSON fields fall
 * back to double-click navigation on and an empty initial period key.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Widgets.ComboChart;

namespace GalvaRia.Widgets;

public sealed class ComboChartModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.ComboChart;

    public override Widget CreateWidget() => new ComboChartWidget();

    public override Widget CreateWidget(string widgetConfigJson)
    {
        if (string.IsNullOrWhiteSpace(widgetConfigJson))
            return CreateWidget();

        try
        {
            var config = JsonHelper.DeserializeObjectByString<ComboChartModuleConfig>(widgetConfigJson);
            var widget = new ComboChartWidget(
                config?.DoubleClickNavigateToContractEnabled ?? true,
                config?.InitialPeriodKey ?? string.Empty);
            var ids = config?.DefaultCandleIndicatorIds;
            // Default candle indicators are applied only for a non-empty list; a missing or empty
            // list leaves the widget's own defaults.
            if (ids is { Count: > 0 })
                widget.SetDefaultCandleIndicators(ids);
            return widget;
        }
        catch
        {
            return CreateWidget();
        }
    }

    /// <summary>
    /// Properties are nullable so that an absent JSON field can be told apart from false or empty
    /// and replaced by the defaults above.
    /// </summary>
    private sealed class ComboChartModuleConfig
    {
        [JsonPropertyName("doubleClickNavigateToContractEnabled")]
        public bool? DoubleClickNavigateToContractEnabled { get; set; }

        [JsonPropertyName("initialPeriodKey")]
        public string? InitialPeriodKey { get; set; }

        [JsonPropertyName("defaultCandleIndicatorIds")]
        public List<string>? DefaultCandleIndicatorIds { get; set; }
    }
}
