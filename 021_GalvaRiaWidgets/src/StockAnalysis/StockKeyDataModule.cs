/*
 * Creates the key-data widget by reusing the security header widget with its presentation forced
 * to "Fields".
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Util;
using GalvaRia.Widgets.Header;

namespace GalvaRia.Widgets.StockAnalysis;

/// <summary>
/// 关键数据分区：委托证券头部以「字段」方式呈现。
/// </summary>
public sealed class StockKeyDataModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.StockKeyData;

    public override Widget CreateWidget() => CreateWidget(null);

    public override Widget CreateWidget(string? widgetConfigJson)
    {
        // A blank config or a JSON result of null both fall back to default options.
        var options = string.IsNullOrWhiteSpace(widgetConfigJson)
            ? new SecurityHeaderSectionOptions()
            : JsonHelper.DeserializeObjectByString<SecurityHeaderSectionOptions>(widgetConfigJson)
              ?? new SecurityHeaderSectionOptions();
        // Overrides any presentation set in the config before the options are validated.
        options.Presentation = "Fields";
        options.Validate();
        return new SecurityHeaderWidget(options);
    }
}
