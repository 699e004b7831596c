using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Util;

namespace GalvaRia.Widgets
{
    /// <summary>
    /// 资讯 Widget 的模块入口，负责把资讯数据源和界面 Widget 组合起来提供给布局系统使用。
    /// </summary>
    public sealed class NewsModule : ViewableModule
    {
        /// <summary>
        /// 获取资讯 widget 使用的键名。
        /// </summary>
        public override string WidgetKey => WidgetKeys.News;

        /// <summary>
        /// 创建通用资讯 Widget；InfoType 为空时由服务层使用默认分类。
        /// </summary>
        /// <returns>已经完成初始化的资讯 Widget 实例。</returns>
        public override Widget CreateWidget()
        {
            return new NewsWidget();
        }

        /// <summary>
        /// 创建通用资讯 Widget，并从布局配置中读取用户选择的资讯类型。
        /// </summary>
        /// <param name="widgetConfigJson">保存在布局中的 Widget 配置文本；为空时按通用资讯处理。</param>
        /// <returns>已经完成初始化的资讯 Widget 实例。</returns>
        public override Widget CreateWidget(string widgetConfigJson)
        {
            // Blank or whitespace config skips deserialization entirely, so the widget gets a null
            // InfoType and uses the default category, exactly like the parameterless overload.
            var config = string.IsNullOrWhiteSpace(widgetConfigJson)
                ? null
                : JsonHelper.DeserializeObjectByString<NewsWidgetConfig>(widgetConfigJson);

            // The null-conditional also covers a deserializer returning null; a config without
            // InfoType likewise passes null, so only a present value pins the category.
            return new NewsWidget(config?.InfoType);
        }

        /// <summary>
        /// 资讯 Widget 在布局配置 JSON 中的载体对象；null 表示按通用资讯处理。
        /// </summary>
        private sealed class NewsWidgetConfig
        {
            /// <summary>
            /// 用户选择的资讯类型；null 时使用默认分类。
            /// </summary>
            public InfoType? InfoType { get; set; }
        }
    }
}
