/*
 * Maps each settings section id to a newly built section definition whose tabs carry factory
 * lambdas, so tab content controls are created only when a tab factory is invoked and never during
 * resolution. The factory calls ResolveMany to turn an ordered id list into sections, then
 * FilterTabs to strip hidden tabs; FilterTabs copies a section rather than changing it. All six
 * trade tabs of one resolved Trade section share a single edit context, while every other tab
 * builds its content independently.
 */
using Avalonia.Controls;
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
	/// 系统全局设置目录。
	/// 把设置项 ID 与设置内容部件集中映射到同一处，让后续新增设置项时不用再改壳体内部结构，也不用在控件构建逻辑里散落维护多处映射。
	/// </summary>
	internal static class SystemSettingsSectionCatalog
	{
		/// <summary>
		/// 返回指定设置项 ID 的设置项定义。
		/// 这一层不包含任何动态编排逻辑，只负责把稳定的设置项 ID 映射为壳体复用所需的设置项结构。
		/// </summary>
		/// <param name="id">目标设置项 ID。</param>
		/// <returns>与该设置项 ID 对应的设置项定义。</returns>
		/// <exception cref="KeyNotFoundException">指定的设置项 ID 当前尚未在目录中注册。</exception>
		public static SettingsShellSection Resolve(SettingsSectionId id)
			=> id switch
			{
				SettingsSectionId.General => new SettingsShellSection(
					SettingsSectionId.General,
					"通用",
					[
						new SettingsContentTab(
							SettingsContentTabId.GeneralAppearance,
							"主题皮肤",
							() => new GeneralAppearanceSettingsContent()),
					],
					IconKeys.CommonViewGrid),
				SettingsSectionId.Chart => new SettingsShellSection(
					SettingsSectionId.Chart,
					"图表",
					[
						new SettingsContentTab(
							SettingsContentTabId.ChartBase,
							"基础",
							() => new ChartBaseSettingsContent()),
						new SettingsContentTab(
							SettingsContentTabId.ChartTrend,
							"分时",
							() => new ChartTrendSettingsContent()),
						new SettingsContentTab(
							SettingsContentTabId.ChartCandle,
							"K线",
							() => new ChartCandleSettingsContent()),
						new SettingsContentTab(
							SettingsContentTabId.ChartDrawing,
							"画线",
							() => new ChartDrawingSettingsContent()),
						new SettingsContentTab(
							SettingsContentTabId.ChartAxis,
							"坐标轴",
							() => new ChartAxisSettingsContent()),
						new SettingsContentTab(
							SettingsContentTabId.ChartTrade,
							"交易",
							() => new ChartTradeSettingsContent()),
					],
					IconKeys.CommonGridTrade),
				SettingsSectionId.Quote => new SettingsShellSection(
					SettingsSectionId.Quote,
					"行情",
					[
						new SettingsContentTab(
							SettingsContentTabId.QuoteBase,
							"基础",
							() => new QuoteSettingsSectionControl()),
					],
					IconKeys.CommonBarChart,
					showTabBarWhenSingleTab: true),
				SettingsSectionId.Trade => new SettingsShellSection(
					SettingsSectionId.Trade,
					"交易",
					CreateTradeSettingsTabs(),
					IconKeys.CommonSwap),
				_ => throw new KeyNotFoundException($"系统设置暂不支持该设置项：{id}"),
			};

		/// <summary>
		/// 按指定顺序返回多个设置项定义。
		/// </summary>
		/// <param name="ids">要解析的设置项 ID 序列，调用方可以通过调整顺序决定左侧设置项栏的排布。</param>
		/// <returns>与这些 ID 顺序一致的设置项定义集合。</returns>
		public static IEnumerable<SettingsShellSection> ResolveMany(IEnumerable<SettingsSectionId> ids)
		{
			// This is a deferred iterator, so nothing resolves until the caller enumerates. An
			// unregistered id therefore throws KeyNotFoundException only during enumeration, and
			// duplicate ids yield separate, duplicate sections in the same order.
			foreach (SettingsSectionId id in ids)
			{
				yield return Resolve(id);
			}
		}

		/// <summary>
		/// 按需求过滤设置项内部可见 Tab。
		/// </summary>
		/// <param name="section">原始设置项定义。</param>
		/// <param name="hiddenTabs">需要从左侧设置项栏中隐藏的设置项Tab标识集合。</param>
		/// <returns>过滤后的设置项定义；当原本的所有设置项Tab都被隐藏时返回 <see langword="null"/>，留给上层丢弃空壳设置项。</returns>
		public static SettingsShellSection? FilterTabs(
			SettingsShellSection section,
			IReadOnlyCollection<SettingsContentTabId> hiddenTabs)
		{
			// Hidden ids that do not belong to this section are ignored. For example, hiding
			// QuoteBase leaves the single-tab Quote section with zero visible tabs.
			SettingsContentTab[] visibleTabs = section.Tabs
				.Where(tab => !hiddenTabs.Contains(tab.Id))
				.ToArray();
			// Returning null instead of an empty section lets the caller drop it. Otherwise a new
			// section copies the id, title, icon and both display flags around the remaining tabs;
			// for example, hiding ChartTrade gives a Chart section with five tabs in their
			// original order.
			return visibleTabs.Length == 0
				? null
				: new SettingsShellSection(
					section.Id,
					section.Title,
					visibleTabs,
					section.IconKey,
					section.WrapContentInScrollViewer,
					section.ShowTabBarWhenSingleTab);
		}

		private static IReadOnlyList<SettingsContentTab> CreateTradeSettingsTabs()
		{
			// Lazy defers building the edit context until the first trade tab content is built,
			// then hands that same instance to every trade tab, so all six work against one shared
			// context object. Each Resolve of Trade calls this method again and so gets a separate
			// context.
			Lazy<TradeSettingsEditContext> context = new(() => new TradeSettingsEditContext());
			return
			[
				new SettingsContentTab(
					SettingsContentTabId.TradeGeneral,
					"基础",
					() => new TradeGeneralSettingsContent(context.Value)),
				new SettingsContentTab(
					SettingsContentTabId.TradeDefaultPrice,
					"默认价格",
					() => new TradeDefaultPriceSettingsContent(context.Value)),
				new SettingsContentTab(
					SettingsContentTabId.TradeDefaultQuantity,
					"默认手数",
					() => new TradeDefaultQuantitySettingsContent(context.Value)),
				new SettingsContentTab(
					SettingsContentTabId.TradeFollowPrice,
					"追价",
					() => new TradeFollowPriceSettingsContent(context.Value)),
				new SettingsContentTab(
					SettingsContentTabId.TradeCondition,
					"条件单",
					() => new TradeConditionSettingsContent(context.Value)),
				new SettingsContentTab(
					SettingsContentTabId.TradeStopOrder,
					"止盈止损",
					() => new TradeStopOrderSettingsContent(context.Value)),
			];
		}
	}
}
