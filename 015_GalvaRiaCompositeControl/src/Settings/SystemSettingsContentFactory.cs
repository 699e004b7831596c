/*
 * Builds the shell content for system-wide settings. It resolves the requested section ids through
 * the catalog, removes each tab listed as hidden, and discards any section left with no tabs. The
 * result goes to a new SettingsShellContent together with the sidebar title, the background key
 * and an optional initial tab from the options. An unknown section id throws while the section
 * array is being filled, before any content object exists.
 */
using GalvaRia.CompositeControl.Settings.Sections;
using GalvaRia.CompositeControl.Settings.Sections.Chart;
using GalvaRia.CompositeControl.Settings.Sections.General;
using GalvaRia.CompositeControl.Settings.Sections.Quote;
using GalvaRia.CompositeControl.Settings.Sections.Trade;
using GalvaRia.CompositeControl.Settings.Shell;
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings
{
    /// <summary>
    /// 系统全局设置内容构建器。
    /// </summary>
    /// <remarks>
    /// 以全局级编辑职责划分设置区：通用、图表、行情与交易设置项提供全局默认值。
    /// </remarks>
    public static class SystemSettingsContentFactory
    {
        /// <summary>
        /// This array sets the default sidebar order when the options give no Sections, and
        /// DefaultSections exposes it read-only so callers cannot reorder it.
        /// </summary>
        private static readonly SettingsSectionId[] DefaultSectionIds =
        [
            SettingsSectionId.General,
            SettingsSectionId.Chart,
            SettingsSectionId.Quote,
            SettingsSectionId.Trade,
        ];

        /// <summary>
        /// 获取系统全局设置默认设置项集合。
        /// </summary>
        public static IReadOnlyList<SettingsSectionId> DefaultSections { get; } = Array.AsReadOnly(DefaultSectionIds);

        /// <summary>
        /// 创建壳体复用的系统全局设置内容。
        /// </summary>
        /// <param name="options">
        /// 构建选项；为空时使用默认系统设置项集合、默认左侧标题和 <c>Brush.SurfaceTertiary</c> 整页背景色。
        /// </param>
        /// <returns>包含系统设置内容视图与轻导航模型的壳体内容载体。</returns>
        public static SettingsShellContent Create(SystemSettingsContentOptions? options = null)
        {
            options ??= new SystemSettingsContentOptions();
            // A null hidden set means nothing is hidden, and a null Sections list falls back to
            // the four defaults. An empty list is kept as it is and yields a shell with no
            // sections.
            IReadOnlyCollection<SettingsContentTabId> hiddenTabs = options.HiddenContentTabs ?? [];
            IReadOnlyList<SettingsSectionId> sectionIds = options.Sections ?? DefaultSections;
            // 全部 Tab 被隐藏时从导航中剔除整个设置项，避免残缺空界面暴露给壳体。
            SettingsShellSection[] sections = SystemSettingsSectionCatalog.ResolveMany(sectionIds)
                .Select(section => SystemSettingsSectionCatalog.FilterTabs(section, hiddenTabs))
                .Where(section => section is not null)
                .Cast<SettingsShellSection>()
                .ToArray();

            SettingsShellContent content = new(sections, options.SidebarTitle);
            // 系统设置统一负责自身背景，初始化时直接把背景资源键下发给系统设置壳体，避免壳体层回落到分发页默认背景。
            content.SetShellBackgroundKey(options.BackgroundKey);
            // Null, empty or whitespace keys skip the call, so the shell keeps the tab it selects
            // by itself.
            if (!string.IsNullOrWhiteSpace(options.InitialContentTabKey))
            {
                content.SelectContentTab(options.InitialContentTabKey);
            }
            return content;
        }
    }
}
