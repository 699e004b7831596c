/*
 * Maps each SettingsSectionId to a newly built SettingsShellSection that holds a title, its
 * content tabs, an icon key and two boolean flags. Each tab holds a factory lambda rather than a
 * control, so a tab's content control is created only when its lambda is invoked. ResolveMany is
 * lazy: it resolves ids one at a time as the sequence is enumerated, so an unsupported id throws
 * during enumeration, not when ResolveMany is called. The trade section differs from the others
 * because its six tabs share one edit context.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using GalvaRia.CompositeControl.Settings.Sections.General;
using GalvaRia.CompositeControl.Settings.Sections.Chart;
using GalvaRia.CompositeControl.Settings.Sections.Trade;
using GalvaRia.CompositeControl.Settings.Sections.Quote;
using GalvaRia.CompositeControl.Settings.Shell;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Settings
{
    internal static class SystemSettingsSectionCatalog
    {
        /// <summary>
        /// Builds a new section on every call, with nothing cached. General, Chart and Trade pass
        /// true, false as the last two constructor arguments; Quote passes true, true.
        /// </summary>
        public static SettingsShellSection Resolve(SettingsSectionId id)
        {
            switch (id)
            {
                case SettingsSectionId.General:
                    return new SettingsShellSection(
                        SettingsSectionId.General,
                        "主题",
                        new[]
                        {
                            new SettingsContentTab(SettingsContentTabId.GeneralAppearance, "主题皮肤", () => new GeneralAppearanceSettingsContent())
                        },
                        FigmaIconKeys.CommonViewGrid24,
                        true,
                        false);
                case SettingsSectionId.Chart:
                    return new SettingsShellSection(
                        SettingsSectionId.Chart,
                        "图表",
                        new[]
                        {
                            new SettingsContentTab(SettingsContentTabId.ChartBase, "基础", () => new ChartBaseSettingsContent()),
                            new SettingsContentTab(SettingsContentTabId.ChartTrend, "分时", () => new ChartTrendSettingsContent()),
                            new SettingsContentTab(SettingsContentTabId.ChartCandle, "K线", () => new ChartCandleSettingsContent()),
                            new SettingsContentTab(SettingsContentTabId.ChartDrawing, "画线", () => new ChartDrawingSettingsContent()),
                            new SettingsContentTab(SettingsContentTabId.ChartAxis, "坐标轴", () => new ChartAxisSettingsContent()),
                            new SettingsContentTab(SettingsContentTabId.ChartTrade, "交易", () => new ChartTradeSettingsContent())
                        },
                        FigmaIconKeys.CommonGridTrade24,
                        true,
                        false);
                // The only section whose final constructor flag is true. Its single tab is backed
                // by QuoteSettingsSectionControl rather than a *SettingsContent type.
                case SettingsSectionId.Quote:
                    return new SettingsShellSection(
                        SettingsSectionId.Quote,
                        "行情",
                        new[]
                        {
                            new SettingsContentTab(SettingsContentTabId.QuoteBase, "基础", () => new QuoteSettingsSectionControl())
                        },
                        FigmaIconKeys.CommonBarChart24,
                        true,
                        true);
                // Tabs come from CreateTradeSettingsTabs so that each resolved Trade section gets
                // its own shared edit context.
                case SettingsSectionId.Trade:
                    return new SettingsShellSection(
                        SettingsSectionId.Trade,
                        "交易",
                        CreateTradeSettingsTabs(),
                        FigmaIconKeys.CommonSwap24Node2165790,
                        true,
                        false);
                // Any id outside the four handled values throws KeyNotFoundException. A new enum
                // member therefore needs a case here before it can be listed in a window.
                default:
                    throw new KeyNotFoundException($"系统设置暂不支持该设置项：{id}");
            }
        }

        /// <summary>
        /// Iterator method: nothing runs until the result is enumerated. Enumerating it twice
        /// resolves every id again and yields new section instances.
        /// </summary>
        public static IEnumerable<SettingsShellSection> ResolveMany(IEnumerable<SettingsSectionId> ids)
        {
            foreach (var id in ids)
            {
                yield return Resolve(id);
            }
        }

        private static IReadOnlyList<SettingsContentTab> CreateTradeSettingsTabs()
        {
            // Lazy defers building TradeSettingsEditContext until the first trade tab factory
            // runs, then hands that same instance to every later trade tab. All six tabs therefore
            // edit one context. Another Resolve(Trade) calls this method again and gets a separate
            // context.
            var context = new Lazy<TradeSettingsEditContext>(() => new TradeSettingsEditContext());

            return
            [
                new SettingsContentTab(SettingsContentTabId.TradeGeneral, "基础", () => new TradeGeneralSettingsContent(context.Value)),
                new SettingsContentTab(SettingsContentTabId.TradeDefaultPrice, "默认价格", () => new TradeDefaultPriceSettingsContent(context.Value)),
                new SettingsContentTab(SettingsContentTabId.TradeDefaultQuantity, "默认手数", () => new TradeDefaultQuantitySettingsContent(context.Value)),
                new SettingsContentTab(SettingsContentTabId.TradeFollowPrice, "追价", () => new TradeFollowPriceSettingsContent(context.Value)),
                new SettingsContentTab(SettingsContentTabId.TradeCondition, "条件单", () => new TradeConditionSettingsContent(context.Value)),
                new SettingsContentTab(SettingsContentTabId.TradeStopOrder, "止盈止损", () => new TradeStopOrderSettingsContent(context.Value))
            ];
        }
    }
}
