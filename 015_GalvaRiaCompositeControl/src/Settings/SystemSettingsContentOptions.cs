using GalvaRia.CompositeControl.Settings.Shell;
using System.Collections.Generic;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings
{
    /// <summary>
    /// 系统全局设置内容的构建选项。
    /// </summary>
    /// <remarks>
    /// 属性为空时沿用 <see cref="SystemSettingsContentFactory.DefaultSections"/> 与默认标题，
    /// 以增量方式扩展后续设置项而无需修改构建器签名。
    /// </remarks>
    public sealed record SystemSettingsContentOptions
    {
        /// <summary>
        /// 获取系统设置要展示的设置项集合；为空时使用默认系统设置项集合。
        /// </summary>
        public IReadOnlyList<SettingsSectionId>? Sections { get; init; }

        /// <summary>
        /// 获取需要从当前壳体右侧展示中隐藏的内容页集合。
        /// </summary>
        public IReadOnlyCollection<SettingsContentTabId>? HiddenContentTabs { get; init; }

        /// <summary>
        /// 获取进入系统设置时需要优先选中的右侧内容页键。
        /// </summary>
        public string? InitialContentTabKey { get; init; }

        /// <summary>
        /// 获取系统设置左侧区域标题。
        /// </summary>
        public string SidebarTitle { get; init; } = "设置";

        /// <summary>
        /// 获取系统设置整体背景资源键；默认使用 <c>Brush.SurfaceTertiary</c> 整页背景色。
        /// </summary>
        public string? BackgroundKey { get; init; } = "Brush.SurfaceTertiary";
    }
}
