/*
 * Builds preview instances of floating dialogs with fixed sample data, with one Create method per
 * dialog and a matching Show method that opens it for a given owner. Most Show methods go through
 * GalvaRiaWindow.ShowOwnedDialogAsync. The indicator setting, note and indicator selector previews
 * instead use ShowDetachedModeless and return a completed task at once. Sample callbacks store
 * nothing: saving field settings only updates an in-memory provider, and the confirm and save
 * callbacks complete without side effects. The drawing settings window is obtained through
 * reflection.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.FieldSettings;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.Widgets.QuoteRangeList;

namespace GalvaRia.Widgets.Diagnostics;

/// <summary>
/// 悬浮元素独立窗口的预览样例。
/// </summary>
public static class WidgetDialogPreviewSamples
{
	/// <summary>
	/// 创建修改交易密码窗口预览。
	/// </summary>
	public static Window CreateChangePasswordWindow()
	{
		// Each creation picks one of two messages at random, one short and one long, so both
		// lengths of error text appear across openings.
		var previewErrorMessage = Random.Shared.Next(2) == 0
			? "原密码校验失败，请重新输入。"
			: "修改失败：柜台返回的错误信息较长，当前账户的交易密码校验未通过，请确认原密码是否正确、密码是否已在其他终端修改，并稍后重新尝试。";

		// The confirm callback ignores both arguments and always returns a ResultInfo of -1 with
		// the chosen message.
		return new ChangePasswordDialog(
			title: "修改交易密码",
			onConfirm: (_, _) => Task.FromResult(new ResultInfo(-1, previewErrorMessage)));
	}

	/// <summary>
	/// 显示修改交易密码窗口预览。
	/// </summary>
	public static Task ShowChangePasswordPreviewAsync(Window owner)
	{
		var dialog = CreateChangePasswordWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建行情配置窗口预览。
	/// </summary>
	public static Window CreateQuoteRangeSettingsWindow()
	{
		// One sample range for each of the three range types (main contract, industry and
		// variety), all in block 0.
		var listAll = new[]
		{
			new QuoteRange { Type = QuoteRangeType.MainContract, Block = 0, Name = "主力合约" },
			new QuoteRange { Type = QuoteRangeType.Industry, Block = 0, Key = "黑色", Name = "黑色产业链" },
			new QuoteRange { Type = QuoteRangeType.Variety, Block = 0, Key = "rb", Name = "螺纹钢" }
		};
		return new QuoteRangeSettingsWindow(listAll);
	}

	/// <summary>
	/// 显示行情配置窗口预览。
	/// </summary>
	public static Task ShowQuoteRangeSettingsPreviewAsync(Window owner)
	{
		var dialog = CreateQuoteRangeSettingsWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建行情字段配置窗口预览。
	/// </summary>
	public static Window CreateSecurityListFieldSettingsWindow()
	{
		// Two providers share one group title and differ in catalog and frozen column count (2 and
		// 1). In the first, the default key list has one more key than the current list, so
		// current and default differ.
		var providers = new IFieldConfigProvider[]
		{
			new PreviewFieldConfigProvider(
				groupTitle: "主列表",
				title: "常用字段",
				fixedTop: [("name", "名称")],
				fixedBottom:
				[
					("last", "最新"),
					("change_rate", "涨幅")
				],
				catalog:
				[
					("volume", "成交量"),
					("position", "持仓量"),
					("high", "最高"),
					("low", "最低"),
					("average", "均价")
				],
				currentKeys: ["volume", "position", "high"],
				defaultKeys: ["volume", "position", "high", "low"],
				frozenColumnCount: 2),
			new PreviewFieldConfigProvider(
				groupTitle: "主列表",
				title: "扩展字段",
				fixedTop: [("name", "名称")],
				fixedBottom:
				[
					("last", "最新"),
					("change_rate", "涨幅")
				],
				catalog:
				[
					("turnover", "成交额"),
					("bid", "买一"),
					("ask", "卖一"),
					("settlement", "结算价")
				],
				currentKeys: ["turnover", "bid", "ask"],
				defaultKeys: ["turnover", "bid", "ask"],
				frozenColumnCount: 1)
		};

		return new SecurityListFieldSettingsWindow(providers, 0);
	}

	/// <summary>
	/// 显示行情字段配置窗口预览。
	/// </summary>
	public static Task ShowSecurityListFieldSettingsPreviewAsync(Window owner)
	{
		var dialog = CreateSecurityListFieldSettingsWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建底部指数配置窗口预览。
	/// </summary>
	public static Window CreateBottomIndexSettingsWindow()
	{
		// The same two items serve as current items, defaults and the only preset category, and
		// the save action completes without storing anything.
		var selectedItems = new[]
		{
			new BottomIndexSelectionItem(new Security(Markets.ShanghaiIndex, "1A0001"), "沪指"),
			new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850001"), "商品指数")
		};

		return new BottomIndexSettingsWindow(
			currentItems: selectedItems,
			defaultItems: selectedItems,
			categories: new[]
			{
				new BottomIndexPresetCategory("预览指数", selectedItems)
			},
			saveAction: static _ => Task.CompletedTask);
	}

	/// <summary>
	/// 显示底部指数配置窗口预览。
	/// </summary>
	public static Task ShowBottomIndexSettingsPreviewAsync(Window owner)
	{
		var dialog = CreateBottomIndexSettingsWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建指标设置窗口预览。
	/// </summary>
	public static Window CreateIndicatorSettingWindow()
	{
		// Opens on MACD with MACD, KDJ and RSI offered; ids missing from the runtime configuration
		// fall back to BuildFallbackIndicatorModel, so the window still opens.
		return new IndicatorSettingWindow("MACD", id =>
		{
			return IndicatorConfig.GetIndicatorById(id) ?? BuildFallbackIndicatorModel(id);
		}, ["MACD", "KDJ", "RSI"]);
	}

	/// <summary>
	/// 显示指标设置窗口预览。
	/// </summary>
	public static Task ShowIndicatorSettingPreviewAsync(Window owner)
	{
		((IndicatorSettingWindow)CreateIndicatorSettingWindow()).ShowDetachedModeless(owner);
		// The window is shown detached and modeless, so the returned task is already complete and
		// does not wait for it to close.
		return Task.CompletedTask;
	}

	/// <summary>
	/// 创建画线设置窗口预览。
	/// </summary>
	public static Window CreateDrawingSettingsWindow()
	{
		// 借助反射访问 GalvaRia.Widgets.Component.Chart.PluginFactory.CreateDrawingSettingsPreviewWindow，
		// 避免引入 GalvaRia.Widgets.Component 项目依赖（其反向依赖会形成 csproj 循环）
		const string typeName = "GalvaRia.Widgets.Component.Chart.PluginFactory, GalvaRia.Widgets.Component";
		// Because throwOnError is true, a missing type or assembly throws here instead of
		// returning null.
		var type = Type.GetType(typeName, throwOnError: true)!;
		var method = type.GetMethod("CreateDrawingSettingsPreviewWindow", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
		// A missing public static method, or a result that is not a Window, ends in an
		// InvalidOperationException that names the type.
		return (method?.Invoke(null, null) as Window)
			?? throw new InvalidOperationException($"无法创建画线设置预览窗口：{typeName}");
	}

	/// <summary>
	/// 显示画线设置窗口预览。
	/// </summary>
	public static Task ShowDrawingSettingsPreviewAsync(Window owner)
	{
		var dialog = CreateDrawingSettingsWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建商品K线设置窗口预览。
	/// </summary>
	public static Window CreateCandleCommoditySettingsWindow()
	{
		return new CandleCommoditySettingsWindow(new Security("FDCE", "m2509"));
	}

	/// <summary>
	/// 显示商品K线设置窗口预览。
	/// </summary>
	public static Task ShowCandleCommoditySettingsPreviewAsync(Window owner)
	{
		var dialog = CreateCandleCommoditySettingsWindow();
	return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建品种叠加窗口预览。
	/// </summary>
	public static Window CreateSecurityOverlayWindow()
	{
		// The overlay preview starts with two securities already overlaid.
		var overlayDialog = new SecurityOverlayDialog();
		overlayDialog.SetOverlaidSecurities(new[]
		{
			new Security("FDCE", "m2509"),
			new Security("FSHF", "rb2510")
		});
		return overlayDialog;
	}

	/// <summary>
	/// 显示品种叠加窗口预览。
	/// </summary>
	public static Task ShowSecurityOverlayPreviewAsync(Window owner)
	{
		var dialog = CreateSecurityOverlayWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建定位K线窗口预览。
	/// </summary>
	public static Window CreateLocateCandleWindow()
	{
		return new LocateCandleDialog();
	}

	/// <summary>
	/// 显示定位K线窗口预览。
	/// </summary>
	public static Task ShowLocateCandlePreviewAsync(Window owner)
	{
		var dialog = CreateLocateCandleWindow();
		return GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建笔记窗口-空状态预览。
	/// </summary>
	public static Window CreateNoteWindowEmptyWindow()
	{
		return new NoteWindow(new Security("FSHF", "rb2501"));
	}

	/// <summary>
	/// 显示笔记窗口-空状态预览。
	/// </summary>
	public static Task ShowNoteWindowEmptyPreviewAsync(Window owner)
	{
		((NoteWindow)CreateNoteWindowEmptyWindow()).ShowDetachedModeless(owner);
		return Task.CompletedTask;
	}

	/// <summary>
	/// 创建历史走势-空状态预览。
	/// </summary>
	public static Window CreateHistoryTrendEmptyWindow()
	{
		// The start date is 30 days before today; the third argument is null.
		return new HistoryTrendWindow(
			new Security("FSHF", "rb2501"),
			DateTime.Today.AddDays(-30),
			null);
	}

	/// <summary>
	/// 显示历史走势-空状态预览。
	/// </summary>
	public static async Task ShowHistoryTrendEmptyPreviewAsync(Window owner)
	{
		var dialog = CreateHistoryTrendEmptyWindow();
		await GalvaRiaWindow.ShowOwnedDialogAsync(dialog, owner);
	}

	/// <summary>
	/// 创建指标选择器-空状态预览。
	/// </summary>
	public static Window CreateIndicatorSelectorEmptyWindow()
	{
		// The drawer is built with a null argument and hosted in a plain window whose width comes
		// from its PreferredHostWidth and whose height is 500; the Dispose close mode is passed
		// in.
		var drawer = new IndicatorSelectorDrawer(null);
		var window = new GalvaRiaWindow(
			"指标选择器（空状态预览）",
			null,
			drawer.PreferredHostWidth,
			500,
			false,
			GalvaRiaWindowCloseMode.Dispose
		)
		{
			WindowContent = drawer
		};
		// Sets the background through a brush resource key.
		window.SetWindowBackgroundKey("Brush.SurfaceSecondary");
		return window;
	}

	/// <summary>
	/// 显示指标选择器-空状态预览。
	/// </summary>
	public static Task ShowIndicatorSelectorEmptyPreviewAsync(Window owner)
	{
		((GalvaRiaWindow)CreateIndicatorSelectorEmptyWindow()).ShowDetachedModeless(owner);
		return Task.CompletedTask;
	}

	/// <summary>
	/// Uses the given id as id, key and name, with three parameters P1, P2 and P3 defaulting to 12,
	/// 26 and 9 within their low and high bounds, and two selected lines, DIFF and DEA, coloured
	/// with the rise and fall brushes.
	/// </summary>
	private static IndicatorModel BuildFallbackIndicatorModel(string indicatorId)
	{
		return new IndicatorModel
		{
			IndicatorId = indicatorId,
			IndicatorKey = indicatorId,
			Name = indicatorId,
			Category = "预览指标",
			Description = "当运行时没有加载到真实指标配置时，预览面板使用这份兜底模型来保证窗口能够打开。",
			Params = "[{\"param_name\":\"P1\",\"default\":12,\"low\":1,\"high\":120},{\"param_name\":\"P2\",\"default\":26,\"low\":1,\"high\":240},{\"param_name\":\"P3\",\"default\":9,\"low\":1,\"high\":120}]",
			LineStyles = "[{\"line_name\":\"DIFF\",\"color_key\":\"Brush.DataRise\",\"line_thick\":2,\"is_selected\":true},{\"line_name\":\"DEA\",\"color_key\":\"Brush.DataFall\",\"line_thick\":2,\"is_selected\":true}]"
		};
	}

	/// <summary>
	/// In-memory field configuration for the preview that implements the grouped, plain and
	/// frozen-column provider interfaces. It keeps the current keys and frozen count in mutable
	/// fields and raises CurrentKeysChanged after each save.
	/// </summary>
	private sealed class PreviewFieldConfigProvider : IGroupedFieldConfigProvider, IFieldConfigProvider, IEditableFrozenColumnCountProvider
	{
		private readonly List<string> _currentKeys;
		private readonly List<string> _defaultKeys;
		private int _frozenColumnCount;

		public PreviewFieldConfigProvider(
			string groupTitle,
			string title,
			IReadOnlyList<(string Key, string Display)> fixedTop,
			IReadOnlyList<(string Key, string Display)> fixedBottom,
			IReadOnlyList<(string Key, string Display)> catalog,
			IReadOnlyList<string> currentKeys,
			IReadOnlyList<string> defaultKeys,
			int frozenColumnCount)
		{
			GroupTitle = groupTitle;
			Title = title;
			FixedTop = fixedTop;
			FixedBottom = fixedBottom;
			Catalog = catalog;
			// The key lists are copied into new lists, so saving changes only this provider and
			// not the caller's arrays.
			_currentKeys = currentKeys.ToList();
			_defaultKeys = defaultKeys.ToList();
			_frozenColumnCount = frozenColumnCount;
		}

		public string GroupTitle { get; }

		public string Title { get; }

		public IReadOnlyList<(string key, string displayName)> Catalog { get; }

		public IReadOnlyList<string> CurrentKeys => _currentKeys;

		public IReadOnlyList<string> DefaultKeys => _defaultKeys;

		public IReadOnlyList<(string key, string displayName)> FixedTop { get; }

		public IReadOnlyList<(string key, string displayName)> FixedBottom { get; }

		public int FrozenColumnCount => _frozenColumnCount;

		/// <summary>
		/// Never below 1 and follows the current frozen count, not the constructor value: after
		/// saving 0 it reports 1, and after saving 3 it reports 3.
		/// </summary>
		public int DefaultFrozenColumnCount => Math.Max(1, _frozenColumnCount);

		public event Action<IReadOnlyList<string>>? CurrentKeysChanged;

		/// <summary>
		/// Saving keys alone keeps the current frozen column count.
		/// </summary>
		public void Save(IReadOnlyList<string> keys)
		{
			Save(keys, _frozenColumnCount);
		}

		/// <summary>
		/// Replaces the current keys with the given ones minus null, empty or blank entries,
		/// dropping case-insensitive duplicates but keeping the first, so ["high", "HIGH", " ",
		/// "low"] becomes ["high", "low"]. The frozen count is clamped to 0..10, so 12 becomes 10
		/// and -1 becomes 0. Handlers receive a copy of the list.
		/// </summary>
		public void Save(IReadOnlyList<string> keys, int frozenColumnCount)
		{
			_currentKeys.Clear();
			_currentKeys.AddRange(keys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase));
			_frozenColumnCount = Math.Clamp(frozenColumnCount, 0, 10);
			CurrentKeysChanged?.Invoke(_currentKeys.ToList());
		}
	}
}
