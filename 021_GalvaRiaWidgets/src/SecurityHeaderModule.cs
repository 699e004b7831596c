/*
 * Registers the security header widget key and builds SecurityHeaderWidget instances. They are
 * built either with default options or with section options deserialized from per-instance JSON.
 */
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Util;

namespace GalvaRia.Widgets;

/// <summary>
/// 证券头组件模块.
/// 作用: 暴露证券头组件为类型化组件实例,供展位组件装配实例使用.
/// </summary>
public sealed class SecurityHeaderModule : ViewableModule
{
    public override string WidgetKey => WidgetKeys.SecurityHeader;

    public override Widget CreateWidget()
    {
        return new SecurityHeaderWidget();
    }

    /// <summary>
    /// 按实例配置创建证券头组件.
    /// </summary>
    /// <param name="widgetConfigJson">序列化后的证券头分区配置</param>
    public override Widget CreateWidget(string? widgetConfigJson)
    {
        GalvaRia.Widgets.Header.SecurityHeaderSectionOptions options;
        // Blank or whitespace JSON, and JSON that deserializes to null, both fall back to default
        // section options.
        if (!string.IsNullOrWhiteSpace(widgetConfigJson))
        {
            options = JsonHelper.DeserializeObjectByString<GalvaRia.Widgets.Header.SecurityHeaderSectionOptions>(widgetConfigJson) ?? new Header.SecurityHeaderSectionOptions();
        }
        else
        {
            options = new GalvaRia.Widgets.Header.SecurityHeaderSectionOptions();
        }
        // Validate is called on every path, whether the options were parsed or defaulted, before
        // the widget is constructed.
        options.Validate();
        return new SecurityHeaderWidget(options);
    }
}
