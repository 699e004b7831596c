/*
 * Builds preview copies of dialogs with fixed sample data, so each window can be opened on its
 * own. Each Create method builds the window and its Show method opens it for an owner. Most Show
 * methods use ShowOwnedDialogAsync, while the indicator setting, note and indicator selector
 * previews call ShowDetachedModeless and return a completed task at once. The drawing settings
 * window is found and created through reflection. PreviewFieldConfigProvider keeps field keys and
 * a frozen column count in memory, normalizes them on Save and raises an event.
 */
using System.ComponentModel;
using Avalonia.Controls;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.ServiceBase.Package.PackageStructure;
using GalvaRia.UI;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.ContractWeb;
using GalvaRia.Widgets.FieldSettings;
using GalvaRia.Widgets.QuoteRangeList;

namespace GalvaRia.Widgets.Diagnostics;

public static class WidgetDialogPreviewSamples
{
    public static Window CreateChangePasswordWindow()
    {
        // A coin flip picks the short or the long message, so both text lengths get seen across
        // openings. The same text is the initial message and the callback's result.
        var previewErrorMessage = Random.Shared.Next(2) == 0
            ? "原密码校验失败，请重新输入。"
            : "修改失败：柜台返回的错误信息较长，当前账户的交易密码校验未通过，请确认原密码是否正确、密码是否已在其他终端修改，并稍后重新尝试。";

        return new ChangePasswordDialog(
            "修改交易密码",
            (_, _) => System.Threading.Tasks.Task.FromResult(new ResultInfo(-1, previewErrorMessage)),
            previewErrorMessage);
    }

    public static System.Threading.Tasks.Task ShowChangePasswordPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateChangePasswordWindow(), owner);

    public static Window CreateQuoteRangeSettingsWindow()
    {
        // One range of each type: MainContract, which has no Key, Industry and Variety, all in
        // block 0.
        return new QuoteRangeSettingsWindow([
            new QuoteRange
            {
                Type = QuoteRangeType.MainContract,
                Block = 0,
                Name = "主力合约"
            },
            new QuoteRange
            {
                Type = QuoteRangeType.Industry,
                Block = 0,
                Key = "黑色",
                Name = "黑色产业链"
            },
            new QuoteRange
            {
                Type = QuoteRangeType.Variety,
                Block = 0,
                Key = "rb",
                Name = "螺纹钢"
            }
        ]);
    }

    public static System.Threading.Tasks.Task ShowQuoteRangeSettingsPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateQuoteRangeSettingsWindow(), owner);

    public static Window CreateSecurityListFieldSettingsWindow()
    {
        // Both providers share one group title. The first provider's default keys add "low" to its
        // current keys, while the second provider's current and default keys are equal. Their
        // frozen column counts are 2 and 1.
        return new GalvaRia.Widgets.FutureSecurityList.SecurityListFieldSettingsWindow(new List<IFieldConfigProvider>
        {
            new PreviewFieldConfigProvider(
                "主列表",
                "常用字段",
                [( "name", "名称")],
                [( "last", "最新"), ("change_rate", "涨幅")],
                [( "volume", "成交量"), ("position", "持仓量"), ("high", "最高"), ("low", "最低"), ("average", "均价")],
                ["volume", "position", "high"],
                ["volume", "position", "high", "low"],
                2),
            new PreviewFieldConfigProvider(
                "主列表",
                "扩展字段",
                [("name", "名称")],
                [("last", "最新"), ("change_rate", "涨幅")],
                [("turnover", "成交额"), ("bid", "买一"), ("ask", "卖一"), ("settlement", "结算价")],
                ["turnover", "bid", "ask"],
                ["turnover", "bid", "ask"],
                1)
        });
    }

    public static System.Threading.Tasks.Task ShowSecurityListFieldSettingsPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateSecurityListFieldSettingsWindow(), owner);

    public static Window CreateBottomIndexSettingsWindow()
    {
        return new BottomIndexSettingsWindow(
            new[]
            {
                new BottomIndexSelectionItem(new Security(Markets.ShanghaiIndex, "1A0001"), "沪指"),
                new BottomIndexSelectionItem(new Security(Markets.CommodityIndex, "850001"), "同花顺商品")
            },
            _ =>
            {
            });
    }

    public static System.Threading.Tasks.Task ShowBottomIndexSettingsPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateBottomIndexSettingsWindow(), owner);

    public static Window CreateIndicatorSettingWindow()
    {
        return new IndicatorSettingWindow(
            "MACD",
            id => IndicatorConfig.GetIndicatorById(id) ?? BuildFallbackIndicatorModel(id),
            new[] { "MACD", "KDJ", "RSI" });
    }

    public static System.Threading.Tasks.Task ShowIndicatorSettingPreviewAsync(Window owner)
    {
        ((IndicatorSettingWindow)CreateIndicatorSettingWindow()).ShowDetachedModeless(owner);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public static Window CreateDrawingSettingsWindow()
    {
        // With throwOnError true, a missing type or assembly throws here rather than returning
        // null.
        Type pluginFactoryType = Type.GetType(
                                     "GalvaRia.Widgets.Component.Chart.PluginFactory, GalvaRia.Widgets.Component",
                                     throwOnError: true)!;

        // GetMethod yields null when no public static method has this name, and Invoke runs it
        // with no target and no arguments. A null method, or a result that is not a Window, ends
        // in the InvalidOperationException.
        return pluginFactoryType.GetMethod(
                       "CreateDrawingSettingsPreviewWindow",
                       System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                   ?.Invoke(null, null) as Window
               ?? throw new InvalidOperationException(
                   "无法创建画线设置预览窗口：GalvaRia.Widgets.Component.Chart.PluginFactory, GalvaRia.Widgets.Component");
    }
    public static System.Threading.Tasks.Task ShowDrawingSettingsPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateDrawingSettingsWindow(), owner);

    public static Window CreateCandleCommoditySettingsWindow()
    {
        return new CandleCommoditySettingsWindow(new Security("FDCE", "m2509"));
    }

    public static System.Threading.Tasks.Task ShowCandleCommoditySettingsPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateCandleCommoditySettingsWindow(), owner);

    public static Window CreateSecurityOverlayWindow()
    {
        var dialog = new SecurityOverlayDialog();
        dialog.SetOverlaidSecurities(
        [
            new Security("FDCE", "m2509"),
            new Security("FSHF", "rb2510")
        ]);
        return dialog;
    }

    public static System.Threading.Tasks.Task ShowSecurityOverlayPreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateSecurityOverlayWindow(), owner);

    public static Window CreateLocateCandleWindow()
    {
        return new LocateCandleDialog();
    }

    public static System.Threading.Tasks.Task ShowLocateCandlePreviewAsync(Window owner)
        => GalvaRiaWindow.ShowOwnedDialogAsync(CreateLocateCandleWindow(), owner);

    public static Window CreateNoteWindowEmptyWindow()
    {
        return new GalvaRia.Widgets.Chart.Controls.NoteWindow(new Security("FSHF", "rb2501"));
    }

    public static System.Threading.Tasks.Task ShowNoteWindowEmptyPreviewAsync(Window owner)
    {
        ((GalvaRia.Widgets.Chart.Controls.NoteWindow)CreateNoteWindowEmptyWindow()).ShowDetachedModeless(owner);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    public static Window CreateHistoryTrendEmptyWindow()
    {
        // The start date is 30 days before today. The isEmptyPreview flag is set for this
        // empty-state preview.
        return new GalvaRia.Widgets.Chart.Controls.HistoryTrendWindow(
            new Security("FSHF", "rb2501"),
            DateTime.Today.AddDays(-30),
            null,
            false,
            null,
            isEmptyPreview: true);
    }

    public static async System.Threading.Tasks.Task ShowHistoryTrendEmptyPreviewAsync(Window owner)
    {
        await GalvaRiaWindow.ShowOwnedDialogAsync(CreateHistoryTrendEmptyWindow(), owner);
    }

    public static Window CreateIndicatorSelectorEmptyWindow()
    {
        var selector = new IndicatorSelectorDrawer(null);
        // The width comes from the selector's PreferredHostWidth, truncated to int, and the height
        // is fixed at 500.
        var window = new GalvaRia.UI.GalvaRiaWindow("指标选择器（空状态预览）", null, (int)selector.PreferredHostWidth, 500, false, GalvaRiaWindowCloseMode.CloseOnly, true, true, null)
        {
            WindowContent = selector
        };
        // The background is set by resource key, so it follows the active theme resources.
        window.SetWindowBackgroundKey("Brush.SurfaceSecondary");
        return window;
    }

    public static System.Threading.Tasks.Task ShowIndicatorSelectorEmptyPreviewAsync(Window owner)
    {
        ((GalvaRia.UI.GalvaRiaWindow)CreateIndicatorSelectorEmptyWindow()).ShowDetachedModeless(owner);
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private static IndicatorModel BuildFallbackIndicatorModel(string indicatorId)
    {
        // The JSON gives three parameters with defaults 12, 26 and 9, each with low and high
        // bounds, and two selected lines, DIFF and DEA.
        return new IndicatorModel
        {
            IndicatorId = indicatorId,
            IndicatorKey = indicatorId,
            Name = indicatorId,
            Category = "预览指标",
            Description = "当运行时没有加载到真实指标配置时，预览面板使用这份兜底模型来保证窗口能够打开。",
            Params = """[{"param_name":"P1","default":12,"low":1,"high":120},{"param_name":"P2","default":26,"low":1,"high":240},{"param_name":"P3","default":9,"low":1,"high":120}]""",
            LineStyles = """[{"line_name":"DIFF","color_key":"Brush.DataRise","line_thick":2,"is_selected":true},{"line_name":"DEA","color_key":"Brush.DataFall","line_thick":2,"is_selected":true}]"""
        };
    }

    /// <summary>
    /// Implements both interfaces so the settings window can edit the column keys and the frozen
    /// column count.
    /// </summary>
    private sealed class PreviewFieldConfigProvider : IGroupedFieldConfigProvider, IEditableFrozenColumnCountProvider
    {
        private readonly List<string> _currentKeys;
        private readonly List<string> _defaultKeys;
        private int _frozenColumnCount;

        public PreviewFieldConfigProvider(
            string groupTitle,
            string title,
            IReadOnlyList<(string Key, string Label)> fixedTop,
            IReadOnlyList<(string Key, string Label)> fixedBottom,
            IReadOnlyList<(string Key, string Label)> catalog,
            IReadOnlyList<string> currentKeys,
            IReadOnlyList<string> defaultKeys,
            int frozenColumnCount)
        {
            GroupTitle = groupTitle;
            Title = title;
            FixedTop = fixedTop;
            FixedBottom = fixedBottom;
            Catalog = catalog;
            // Copies the inputs, so Save changes these lists and never the caller's arrays.
            _currentKeys = currentKeys.ToList();
            _defaultKeys = defaultKeys.ToList();
            _frozenColumnCount = frozenColumnCount;
        }

        public string GroupTitle { get; }

        public string Title { get; }

        public IReadOnlyList<(string Key, string Label)> Catalog { get; }

        public IReadOnlyList<string> CurrentKeys => _currentKeys;

        public IReadOnlyList<string> DefaultKeys => _defaultKeys;

        public event Action<IReadOnlyList<string>>? CurrentKeysChanged;

        public IReadOnlyList<(string Key, string Label)> FixedTop { get; }

        public IReadOnlyList<(string Key, string Label)> FixedBottom { get; }

        public int FrozenColumnCount => _frozenColumnCount;

        /// <summary>
        /// Reports at least 1 and follows the current count, not the constructor value: a current
        /// count of 0 gives 1.
        /// </summary>
        public int DefaultFrozenColumnCount => Math.Max(1, _frozenColumnCount);

        public void Save(IReadOnlyList<string> keys)
        {
            // The single-argument overload keeps the current frozen count.
            Save(keys, _frozenColumnCount);
        }

        public void Save(IReadOnlyList<string> keys, int frozenColumnCount)
        {
            _currentKeys.Clear();
            // Drops blank keys and keeps the first of any case-insensitive duplicates: ["Volume",
            // "volume", " ", "high"] becomes ["Volume", "high"].
            _currentKeys.AddRange(keys.Where(key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.OrdinalIgnoreCase));
            // Clamps the count to 0 through 10, so 15 becomes 10 and -1 becomes 0.
            _frozenColumnCount = Math.Clamp(frozenColumnCount, 0, 10);
            // Handlers get a copy of the list, so a later Save does not change what they hold. The
            // event fires even when nothing changed.
            CurrentKeysChanged?.Invoke(_currentKeys.ToList());
        }
    }
}
