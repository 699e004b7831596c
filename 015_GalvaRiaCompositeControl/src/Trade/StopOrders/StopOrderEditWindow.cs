/*
 * Builds and runs a window for creating or editing a stop-loss, take-profit or break-even order
 * against one position snapshot. The window can switch to other positions when it is creating a
 * new order. The constructor first builds every control, then fills defaults from trade settings
 * or from the existing order, and then subscribes to quotes for the current contract. Input events
 * all pass through a shared chain: the trigger hint, then ValidateInputs, then UpdateSummary. That
 * chain reads fields such as _position, _code, _lastQuote and the price step, which change
 * whenever the user switches contract or direction. Submission validates the form and builds a
 * StopOrderCommand for the create or modify service call. On success it saves defaults, closes the
 * window and awaits each SubmittedAsync subscriber in turn.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.Trade.StopOrders;

/// <summary>
/// 止盈止损单新建/修改弹窗。
/// </summary>
public sealed class StopOrderEditWindow : GalvaRiaWindow
{
    /// <summary>
    /// The order of these entries must match the three segments passed to SegmentedSelector,
    /// because SelectedStopType and ApplyExisting convert between segment index and StopType
    /// through this array.
    /// </summary>
    private static readonly (StopType StopType, string Label)[] StopTypeOptions =
    {
        (StopType.StopLoss, "止损单"),
        (StopType.StopProfit, "止盈单"),
        (StopType.BreakEvent, "保本单")
    };
    /// <summary>
    /// Digit limit passed to the volume stepper, so a volume can have at most five digits.
    /// </summary>
    private const int MaxVolumeInputDigits = 5;
    private const double EditWindowWidth = 600d;
    private const double EditWindowHeight = 527d;
    private const double FooterButtonWidth = 112d;
    private const double ContractSwitchMaxWidth = 220d;
    private const double ContractDisplayTextWidth = 120d;
    private const double ContractMenuCheckColumnWidth = 24d;
    private readonly BrokerAccount _account;
    private Code_F _code;
    /// <summary>
    /// Every snapshot the user may switch between. Snapshots with the same Symbol but opposite
    /// IsLong supply the choices in the direction combo.
    /// </summary>
    private readonly IReadOnlyList<StopOrderPositionSnapshot> _positions;
    /// <summary>
    /// The position currently being edited. It is replaced when the contract or direction changes,
    /// and every default, hint and validation reads it.
    /// </summary>
    private StopOrderPositionSnapshot _position;
    /// <summary>
    /// Non-null only in edit mode. Its presence locks the contract, direction and stop type, and it
    /// skips every default-filling method.
    /// </summary>
    private readonly StopOrderInfo _existing;
    /// <summary>
    /// Request id used for both QuoteRequestSub and QuoteRequestUnSub. It is taken from the quote
    /// service's InstanceID, or 0 when there is no service.
    /// </summary>
    private readonly int _quoteRequestId;
    private readonly ITradeQuoteService? _quoteService;
    /// <summary>
    /// Contract multiplier of the current contract. When it is 0, UpdateTriggerHint shows only the
    /// spread and leaves out the estimated profit or loss.
    /// </summary>
    private double _contractLots;
    private FxButton? _contractSwitch;
    private FxBorder? _contractField;
    private ContentControl? _staticContractDisplay;
    private FxComboBox? _directionCombo;
    private ContentControl? _positionRowHost;
    /// <summary>
    /// Set while RebuildDirectionCombo repopulates the combo, so that OnDirectionChanged ignores
    /// the selection changes this causes.
    /// </summary>
    private bool _suppressSelectionReload;
    private SegmentedSelector _stopTypeSelector = null!;
    private FxTextBlock _triggerLabel = null!;
    private FxStackPanel _triggerHint = null!;
    private FxTextBlock _trackReasonText = null!;
    private StackPanel _dynamicTrackRow = null!;
    /// <summary>
    /// Latest quote received for the current contract. It is null until a quote arrives and is
    /// cleared on contract switch. The quote-row click fillers, the tracking base price and trigger
    /// validation all read it.
    /// </summary>
    private QuoteInfo? _lastQuote;
    private FxTextBlock _lastPriceText = null!;
    private FxTextBlock _changeRateText = null!;
    private FxTextBlock _upperLimitText = null!;
    private FxTextBlock _lowerLimitText = null!;
    private FxNumericStepper _triggerPriceInput = null!;
    private FxNumericStepper _profitUnitInput = null!;
    private FxSwitch _dynamicTrackCheck = null!;
    private Control _dynamicTrackSlot = null!;
    private StackPanel _summaryHost = null!;
    private FxNumericStepper _dynamicTrackInput = null!;
    private const double OrderPriceStepperButtonHeight = 12d;
    private const double OrderPriceStepperIconSize = 16d;
    private PriceInputField _orderPriceField = null!;
    private FxNumericStepper _volumeInput = null!;
    private FxTextBlock _volumeReasonText = null!;
    private FxComboBox _validPeriodCombo = null!;
    private FxButton _submitButton = null!;
    /// <summary>
    /// Re-entry guard for SubmitAsync. The button can be clicked again while the service call is
    /// being awaited.
    /// </summary>
    private bool _submitting;

    /// <summary>
    /// 提交成功后、卡片宿主刷新前触发；建单/改单共用同一触发点。
    /// </summary>
    public event Func<Task>? SubmittedAsync;

    /// <summary>
    /// 构造止盈止损单弹窗。allPositions 为可切换的持仓快照，同合约的多空持仓构成买卖方向的切换范围。
    /// </summary>
    public StopOrderEditWindow(StopOrderPositionSnapshot position, StopOrderInfo? existing = null,
        IReadOnlyList<StopOrderPositionSnapshot>? allPositions = null)
        : base(existing is null ? "新建损盈单" : "修改损盈单", null, EditWindowWidth, EditWindowHeight, false,
            GalvaRiaWindowCloseMode.Dispose, true, true, null)
    {
        // Snapshot fields are copied before BuildContent runs, because building the controls
        // already reads _position, _code and _existing.
        _position = position;
        // An empty or null allPositions falls back to a one-item list, so the contract selector
        // shows a static display and the direction combo has one side.
        _positions = allPositions is { Count: > 0 } ? allPositions : new[] { position };
        _account = position.Account;
        _code = position.Code;
        _existing = existing;
        _quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
        _quoteRequestId = _quoteService?.InstanceID ?? 0;
        // Resolved before the controls are built, so the first trigger hint can already compute an
        // estimated profit or loss.
        _contractLots = ResolveContractLots();
        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        SetWindowBackgroundKey("Brush.SurfaceSecondary");
        SetWindowShadowMetrics("ShadowLgColor", ComponentMetricKeys.ShadowLgOffsetY, ComponentMetricKeys.ShadowLgBlur);
        // Building the content creates every input field. ApplyDefaults and UpdateSummary
        // dereference these fields, so they must run after this line.
        WindowContent = BuildContent();
        ApplyDefaults();
        UpdateSummary();
        // The window listens on the service-wide ReadyDataed event and also passes the same
        // handler to QuoteRequestSub. Both paths end in OnQuotePushed, whose symbol check drops
        // quotes for other contracts.
        if (_quoteService is not null) _quoteService.ReadyDataed += OnQuotePushed;
        StartQuoteFeed();
        // On close, the handler is detached and the subscription is released, so the quote service
        // no longer holds a callback into this window.
        Closed += (_, _) =>
        {
            if (_quoteService is not null) _quoteService.ReadyDataed -= OnQuotePushed;
            StopQuoteFeed();
        };
    }

    #region 行情订阅

    /// <summary>开始订阅当前合约行情，订阅前先读取一次当前行情填充行情行。</summary>
    private void StartQuoteFeed()
    {
        // A bad code has no instrument to subscribe to, so the quote row keeps its "--"
        // placeholders.
        if (_quoteService is null || _code.IsBad) return;
        // Shows a cached quote immediately, so the row and any tracking trigger are filled before
        // the first push arrives.
        if (_quoteService.GetQuoteInfo(_code.InstrumentId, _code.Exchange, out var quote)) UpdateQuoteSummary(quote);
        _quoteService.QuoteRequestSub(_quoteRequestId, [_code], OnQuotePushed);
    }

    /// <summary>退订当前合约行情，关窗或切合约时调用，失败仅记录日志。</summary>
    private void StopQuoteFeed()
    {
        // Exceptions are logged rather than thrown, so a failed unsubscribe cannot block closing
        // the window or switching contracts.
        try { _quoteService?.QuoteRequestUnSub(_quoteRequestId); } catch (Exception ex) { LogHelper.Trade.LogError("[StopOrderEditWindow] 行情退订失败：" + ex); }
    }

    /// <summary>行情推送回调，仅处理当前合约并切回 UI 线程刷新行情行。</summary>
    private void OnQuotePushed(string symbol, QuoteInfo quote)
    {
        // The first filter runs on the pushing thread, so pushes for other contracts are not even
        // posted to the UI thread.
        if (!IsCurrentCode(symbol)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The check is repeated on the UI thread because the user may have switched contract
            // between the post and its execution.
            if (quote is not null && IsCurrentCode(quote.Symbol)) UpdateQuoteSummary(quote);
        });
    }

    /// <summary>判断推送合约是否为弹窗当前合约。</summary>
    private bool IsCurrentCode(string symbol)
    {
        // Matching is case-insensitive on the instrument id only, and an empty id on either side
        // never matches.
        var current = _code.InstrumentId;
        return !string.IsNullOrEmpty(symbol) && !string.IsNullOrEmpty(current)
            && string.Equals(symbol, current, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>切换合约时清空行情行，显示无数据占位。</summary>
    private void ClearQuoteSummary()
    {
        // Clearing _lastQuote stops the old contract's prices from being used for click-to-fill,
        // the tracking base price or trigger validation.
        _lastQuote = null;
        _lastPriceText.Text = "--";
        _lastPriceText.SetForegroundKey("Brush.TextPrimary");
        _changeRateText.Text = "--";
        _changeRateText.SetForegroundKey("Brush.TextPrimary");
        _upperLimitText.Text = "--";
        // The limit-price cells keep their rise and fall colors even while they show placeholders.
        _upperLimitText.SetForegroundKey("Brush.DataRise");
        _lowerLimitText.Text = "--";
        _lowerLimitText.SetForegroundKey("Brush.DataFall");
    }

    /// <summary>行情主线程回调，动态更新行情行。</summary>
    private void UpdateQuoteSummary(QuoteInfo quote)
    {
        if (quote is null) return;
        // The quote is stored before the tracking trigger is recomputed, because
        // SyncTriggerPriceFromTrackUnit reads _lastQuote.
        _lastQuote = quote;
        // When dynamic tracking is on, every tick moves the trigger price to the new last price
        // plus or minus the pullback spread.
        SyncTriggerPriceFromTrackUnit();
        var changeBrushKey = ResolveChangeBrushKey(quote);
        _lastPriceText.Text = FormatPrice(quote.LastPrice);
        _lastPriceText.SetForegroundKey(changeBrushKey);
        _changeRateText.Text = FormatChangeRate(quote);
        _changeRateText.SetForegroundKey(changeBrushKey);
        _upperLimitText.Text = FormatPrice(quote.UpperLimitPx);
        _upperLimitText.SetForegroundKey("Brush.DataRise");
        _lowerLimitText.Text = FormatPrice(quote.LowerLimitPx);
        _lowerLimitText.SetForegroundKey("Brush.DataFall");
    }

    /// <summary>格式化涨跌幅文本，非负值带正号并补百分号。</summary>
    private static string FormatChangeRate(QuoteInfo quote)
    {
        // RisePercent 为比例制（0.01 表示 1%），文本需乘 100 并补百分号
        var rate = quote.RisePercent;
        // Example: 0.0123 becomes "+1.23%", 0 becomes "+0.00%" and -0.005 becomes "-0.50%". NaN or
        // an infinite value becomes "--".
        if (double.IsNaN(rate) || double.IsInfinity(rate)) return "--";
        var percent = rate * 100;
        return (percent >= 0 ? "+" : string.Empty) + percent.ToString("0.00", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>按行情涨跌返回文本颜色键，平盘为主色，正值涨色，负值跌色。</summary>
    private static string ResolveChangeBrushKey(QuoteInfo quote)
    {
        var rate = quote.RisePercent;
        // Invalid or zero rates use the neutral color, so the color agrees with how
        // FormatChangeRate treats the same values.
        if (double.IsNaN(rate) || double.IsInfinity(rate) || Math.Abs(rate) < double.Epsilon) return "Brush.TextPrimary";
        return rate > 0 ? "Brush.DataRise" : "Brush.DataFall";
    }

    #endregion

    /// <summary>判断行情价格是否可用于触发判断。</summary>
    private static bool IsUsablePrice(double price) =>
        !double.IsNaN(price) && !double.IsInfinity(price) && price > 0;

    /// <summary>取当前合约的合约乘数，缺取时返回 0，摘要不显示预估盈亏。</summary>
    private double ResolveContractLots()
    {
        if (_code.IsBad) return 0;
        // The contract list is scanned under QuerySupport.LockObjDic, and the match must agree on
        // both symbol and exchange.
        lock (QuerySupport.LockObjDic)
        {
            var contract = QuerySupport.ContractInfosFromQuotes?.FirstOrDefault(c =>
                c.Symbol == _code.InstrumentId && c.Exchange == _code.Exchange);
            return contract?.Lots ?? 0;
        }
    }

    #region 界面构造

    /// <summary>构建弹窗根内容。</summary>
    private Control BuildContent()
    {
        // Section order follows the form from top to bottom. BuildQuoteRow runs before
        // BuildTriggerSection, which is why its fill targets are looked up lazily.
        var content = new StackPanel { Orientation = Orientation.Vertical };
        content.SetSpacingMetric(ComponentMetricKeys.GapSm);
        content.Children.Add(BuildStopTypeTabs());
        content.Children.Add(BuildContractAndQuoteRow());
        content.Children.Add(BuildPositionRowHost());
        content.Children.Add(TradeFormLayout.SectionDivider());
        content.Children.Add(BuildTriggerSection());
        content.Children.Add(TradeFormLayout.SectionDivider());
        content.Children.Add(BuildOrderSectionHost());
        content.Children.Add(BuildRiskTip());
        // Runs only after the trigger, profit, tracking and order-price inputs all exist, because
        // it writes the step and decimal places into each of them.
        ApplyPriceStepMetrics();

        // The form sits in a star row inside a ScrollViewer, while the footer takes an auto row,
        // so the submit button stays visible when the form scrolls.
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        Grid.SetRow(scroll, 0);
        root.Children.Add(scroll);
        var footer = BuildFooter();
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>构建合约切换与行情联动行：合约区靠左，行情区靠右。</summary>
    private Control BuildContractAndQuoteRow()
    {
        var contractField = TradeFormLayout.FieldRow("合约", [BuildContractRow()]);
        var quoteRow = BuildQuoteRow();
        quoteRow.VerticalAlignment = VerticalAlignment.Center;
        var dock = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(contractField, Dock.Left);
        dock.Children.Add(contractField);
        DockPanel.SetDock(quoteRow, Dock.Right);
        dock.Children.Add(quoteRow);
        // The left and right margins reuse the 16-pixel icon size, so the contract row, position
        // row and risk tip line up horizontally.
        dock.Margin = new Thickness(OrderPriceStepperIconSize, 0, OrderPriceStepperIconSize, 0);
        return dock;
    }

    /// <summary>构建"触发条件"区块，动态追踪开关位于标题行右侧。</summary>
    private Control BuildTriggerSection()
    {
        var triggerRow = BuildTriggerRow();
        var dynamicTrackRow = BuildDynamicTrackRow();
        // SwitchWithLabel returns both the slot and the switch. The slot's visibility is what
        // UpdateStopTypeState toggles, and the switch state is read everywhere as IsChecked ==
        // true.
        _dynamicTrackSlot = TradeFormLayout.SwitchWithLabel("动态追踪", out var dynamicTrackCheck);
        _dynamicTrackCheck = dynamicTrackCheck;
        // Toggling tracking changes whether the trigger input is editable or computed, so both the
        // track state and the summary are refreshed.
        _dynamicTrackCheck.IsCheckedChanged += (_, _) =>
        {
            UpdateDynamicTrackState();
            UpdateSummary();
        };
        return TradeFormLayout.Section(TradeFormLayout.SectionHeader("触发条件", _dynamicTrackSlot),
            triggerRow, dynamicTrackRow);
    }

    /// <summary>构建"委托内容"区块行。</summary>
    private Control BuildOrderSectionHost() =>
        TradeFormLayout.Section(TradeFormLayout.SectionHeader("委托内容"), BuildOrderSection(), BuildValidPeriodRow());

    /// <summary>构建"有效期"独立行。</summary>
    private Control BuildValidPeriodRow() => TradeFormLayout.FieldRow("有效期", [BuildValidPeriodCombo()]);

    /// <summary>构建止损/止盈/保本类型分段选中组件。</summary>
    private Control BuildStopTypeTabs()
    {
        // The segment labels are in the same order as StopTypeOptions: stop loss, take profit,
        // break even.
        _stopTypeSelector = new SegmentedSelector("云止损", "云止盈", "云保本");
        _stopTypeSelector.SelectionChanged += (_, _) =>
        {
            // The stop type drives which trigger input is shown, the label text, the default order
            // price type and the default trigger values.
            UpdateStopTypeState();
            UpdateSummary();
        };
        return _stopTypeSelector;
    }

    /// <summary>构建合约字段：新建态且有多个合约时为可切换按钮，否则为静态展示。</summary>
    private Control BuildContractRow()
    {
        var symbols = DistinctSymbols();
        Control contractBody;
        // Only the button branch sets _contractSwitch. ShowContractMenu and
        // SetContractMenuOpenState rely on it being null in the static case.
        if (_existing is not null || symbols.Count <= 1)
        {
            // 编辑态锁定合约不可切换；仅一个合约时同样静态展示
            _staticContractDisplay = new ContentControl
            {
                Content = BuildContractDisplay(_position),
                VerticalAlignment = VerticalAlignment.Center
            };
            contractBody = _staticContractDisplay;
        }
        else
        {
            _contractSwitch = new FxButton
            {
                Variant = GalvaRiaButtonVariant.Ghost,
                Size = GalvaRiaControlSize.Small,
                Content = BuildContractDisplay(_position),
                TrailingIconKey = FigmaIconKeys.CommonArrowDown12,
                IconFillColorKey = "Brush.IconPrimary",
                MinWidth = 0,
                MaxWidth = ContractSwitchMaxWidth,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            _contractSwitch.SetForegroundKey("Brush.TextPrimary");
            _contractSwitch.Click += (_, _) => ShowContractMenu();
            contractBody = _contractSwitch;
        }
        // The fixed 180×32 border wraps both variants, so the field looks the same whether or not
        // it can switch. It also serves as the menu's placement target.
        var contractField = new FxBorder { Child = contractBody, Width = 180, Height = 32, BorderThickness = new Thickness(1), Padding = new Thickness(8, 0) };
        contractField.SetBackgroundKey("Brush.SurfaceSecondary");
        contractField.SetBorderBrushKey("Brush.Border12");
        contractField.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        _contractField = contractField;
        return _contractField;
    }

    /// <summary>构建合约+方向单行 inline：合约名截断 + 持仓方向小色块。</summary>
    private static Control BuildContractDisplay(StopOrderPositionSnapshot position)
    {
        var text = DescribeSymbol(position);
        var name = TradeFormLayout.InlineValue(text);
        // The fixed text width with an ellipsis keeps the direction tag in place for long names.
        // The full text is still available in the tooltip.
        name.Width = ContractDisplayTextWidth;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTip.SetTip(name, text);
        var direction = new FxTextBlock { Text = position.IsLong ? "多" : "空", VerticalAlignment = VerticalAlignment.Center };
        direction.SetFontSizeKey(FontKeys.Smallest);
        direction.SetForegroundKey(position.IsLong ? "Brush.DataRise" : "Brush.DataFall");
        var tag = new FxBorder { Child = direction, Padding = new Thickness(4, 0), VerticalAlignment = VerticalAlignment.Center };
        tag.SetBackgroundKey("Brush.SurfaceHover");
        tag.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        panel.Children.Add(name);
        panel.Children.Add(tag);
        return panel;
    }

    /// <summary>刷新合约字段中的合约及持仓方向信息。</summary>
    private void RefreshContractDisplay()
    {
        if (_contractSwitch is not null)
            _contractSwitch.Content = BuildContractDisplay(_position);
        if (_staticContractDisplay is not null)
            _staticContractDisplay.Content = BuildContractDisplay(_position);
    }

    /// <summary>弹出合约选择菜单，箭头随菜单开关状态切换。</summary>
    private void ShowContractMenu()
    {
        if (_contractSwitch is null) return;
        // A new menu is built on every open, so the check mark follows the current
        // _position.Symbol.
        var menu = BuildContractMenu();
        // The closed handler restores the down arrow whether the menu is dismissed or an item is
        // clicked.
        menu.Closed += (_, _) => SetContractMenuOpenState(false);
        _contractSwitch.ContextMenu = menu;
        menu.Open(_contractSwitch);
        SetContractMenuOpenState(true);
    }

    /// <summary>构建合约选择菜单：定位于合约字段下方左对齐，当前合约项带对勾。</summary>
    private FxContextMenu BuildContractMenu()
    {
        var menu = new FxContextMenu
        {
            Variant = FxContextMenuVariant.Default,
            Placement = PlacementMode.BottomEdgeAlignedLeft,
            PlacementTarget = _contractField ?? (Control?)_contractSwitch
        };
        foreach (var symbol in DistinctSymbols())
        {
            var position = FindPosition(symbol);
            // A position missing for a listed symbol is skipped. This cannot happen for symbols
            // taken from _positions, but the check keeps the menu build from failing.
            if (position is null) continue;
            // Each item's click lambda uses its own per-iteration copy of the symbol.
            var captured = symbol;
            menu.Items.Add(CreateContractMenuItem(DescribeSymbol(position), symbol == _position.Symbol,
                () => OnContractChanged(captured)));
        }
        return menu;
    }

    /// <summary>设置合约选择菜单开关状态，关闭菜单后恢复向下的箭头图标。</summary>
    private void SetContractMenuOpenState(bool isOpen)
    {
        if (_contractSwitch is not null)
            _contractSwitch.TrailingIconKey = isOpen ? FigmaIconKeys.CommonArrowUp12 : FigmaIconKeys.CommonArrowDown12;
    }

    /// <summary>构建菜单项：容器铺开，左列为合约文本，右列为选中对勾。</summary>
    private static FxMenuItem CreateContractMenuItem(string header, bool isSelected, Action clickAction)
    {
        // A star column holds the text and a fixed 24-pixel column holds the check, so unselected
        // rows keep the same text width.
        var panel = new Grid { ColumnDefinitions = new ColumnDefinitions($"*,{ContractMenuCheckColumnWidth}"), HorizontalAlignment = HorizontalAlignment.Stretch };
        var label = new FxTextBlock { Text = header, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        panel.Children.Add(label);
        if (isSelected)
        {
            var check = new GalvaRiaIcon
            {
                IconKey = FigmaIconKeys.CommonChecked24,
                Width = OrderPriceStepperIconSize,
                Height = OrderPriceStepperIconSize,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
                FillColorKey = "Brush.IconActive",
                HoverFillResourceKey = "Brush.IconActive"
            };
            Grid.SetColumn(check, 1);
            panel.Children.Add(check);
        }
        var item = new FxMenuItem { Header = panel };
        // Stretching the header content lets the check column sit against the right edge of the
        // menu item.
        item.SetValue(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch);
        item.Click += (_, _) => clickAction();
        return item;
    }

    /// <summary>列出可选的合约代码，保持持仓快照原始顺序。</summary>
    private IReadOnlyList<string> DistinctSymbols()
    {
        var result = new List<string>();
        foreach (var position in _positions)
            if (!result.Contains(position.Symbol)) result.Add(position.Symbol);
        return result;
    }

    /// <summary>按合约代码取一条持仓快照。</summary>
    private StopOrderPositionSnapshot? FindPosition(string symbol) =>
        _positions.FirstOrDefault(p => p.Symbol == symbol);

    /// <summary>合约文案：合约代码 + 中文名。</summary>
    private static string DescribeSymbol(StopOrderPositionSnapshot position)
    {
        var name = position.Code.IsBad ? string.Empty : position.Code.GetChineseName();
        // Falls back to the bare symbol when there is no Chinese name, for example because the
        // code is bad.
        return string.IsNullOrEmpty(name) ? position.Symbol : $"{position.Symbol} {name}";
    }

    /// <summary>构建行情行：最新价、涨跌幅与涨跌停价，价格可点击填入触发价。</summary>
    private Control BuildQuoteRow()
    {
        _lastPriceText = TradeFormLayout.InlineValue("--");
        _changeRateText = TradeFormLayout.InlineValue("--");
        _upperLimitText = TradeFormLayout.InlineValue("--");
        _lowerLimitText = TradeFormLayout.InlineValue("--");
        // The getters are lambdas because _triggerPriceInput is created later in
        // BuildTriggerSection. Without a quote they return NaN, which gives the filler nothing
        // usable to insert.
        TradeFormLayout.MakeQuotePriceFillable(_lastPriceText, () => _lastQuote?.LastPrice ?? double.NaN, () => _triggerPriceInput);
        TradeFormLayout.MakeQuotePriceFillable(_upperLimitText, () => _lastQuote?.UpperLimitPx ?? double.NaN, () => _triggerPriceInput);
        TradeFormLayout.MakeQuotePriceFillable(_lowerLimitText, () => _lastQuote?.LowerLimitPx ?? double.NaN, () => _triggerPriceInput);
        return TradeFormLayout.QuoteRow(_lastPriceText, _changeRateText, _upperLimitText, _lowerLimitText);
    }

    /// <summary>构建持仓详情区块；切合约或方向后整块重建内容。</summary>
    private Control BuildPositionRowHost()
    {
        // The ContentControl stays in place while its Content is rebuilt by
        // ReloadForCurrentPosition on each contract or direction change.
        _positionRowHost = new ContentControl { Content = BuildPositionRow() };
        var row = TradeFormLayout.FieldRow("持仓详情", [_positionRowHost]);
        row.Margin = new Thickness(OrderPriceStepperIconSize, 0, OrderPriceStepperIconSize, 0);
        return row;
    }

    /// <summary>构建持仓信息表格化行：仅展示多空方向、可用/持仓、成本价与持仓盈亏。</summary>
    private Control BuildPositionRow()
    {
        var directionText = TradeFormLayout.InlineValue(_position.IsLong ? "多头" : "空头");
        directionText.SetForegroundKey(_position.IsLong ? "Brush.DataRise" : "Brush.DataFall");
        // Example: available 3 of 5 gives "3/5手". When the total is 0 only the available count is
        // shown, as "3手".
        var volumeText = _position.TotalVolume > 0
            ? $"{_position.AvailableVolume}/{_position.TotalVolume}手"
            : $"{_position.AvailableVolume}手";
        var profitText = TradeFormLayout.InlineValue(FormatProfit(_position.FloatProfit));
        profitText.SetForegroundKey(ResolveProfitBrushKey(_position.FloatProfit));
        return TradeFormLayout.PairRow([
            ("方向", directionText),
            ("可用/持仓", TradeFormLayout.InlineValue(volumeText)),
            ("成本价", TradeFormLayout.InlineValue(FormatPrice(ResolveDisplayCostPrice()))),
            ("盈亏", profitText)]);
    }

    #endregion

    #region 表单行构造

    /// <summary>文本转 decimal，非法返回 0。</summary>
    private static decimal ParseDecimal(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0m;

    /// <summary>文本转整数，非法返回兜底值。</summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// 持仓成本价：开仓均价优先，缺取时回退持仓均价，按合约最小变动价位对齐后展示。
    /// </summary>
    private double ResolveDisplayCostPrice()
    {
        // The opening average is preferred and the holding average is the fallback. This is the
        // same choice as ResolveBreakEvenBasePrice, except that this result is then aligned to the
        // price step.
        var raw = _position.OpenAvgPrice > 0 ? _position.OpenAvgPrice : _position.HoldAvgPrice;
        // A non-positive raw price gives 0, which FormatPrice shows as "--" and which makes
        // UpdateTriggerHint clear the hint.
        return raw <= 0
            ? 0
            : StopOrderPositionRules.AlignToPriceStep(raw, ResolvePriceStep(), StopOrderPositionRules.ResolveSide(_position.IsLong));
    }

    /// <summary>浮盈亏文本，无效值显示占位。</summary>
    private static string FormatProfit(double profit) =>
        double.IsNaN(profit) || double.IsInfinity(profit) ? "--" : profit.ToString("0", CultureInfo.InvariantCulture);

    /// <summary>浮盈亏语义色，空值/0 主色，正值涨色，负值跌色。</summary>
    private static string ResolveProfitBrushKey(double profit)
    {
        // Zero and NaN use the neutral color. Any other value is colored by its sign.
        if (Math.Abs(profit) < double.Epsilon || double.IsNaN(profit)) return "Brush.TextPrimary";
        return profit > 0 ? "Brush.DataRise" : "Brush.DataFall";
    }

    /// <summary>构建触发价行：触发价与盈利价差输入按类型切换显隐，右侧为价差提示。</summary>
    private Control BuildTriggerRow()
    {
        _triggerPriceInput = TradeFormLayout.FormStepper(96, "触发价");
        _triggerPriceInput.TextChanged += (_, _) => OnTriggerInputChanged();
        _profitUnitInput = TradeFormLayout.FormStepper(96, "盈利价差");
        _profitUnitInput.IsVisible = false;
        // The trigger-price input and the profit-spread input share one change handler, because
        // only one of them is visible for a given stop type.
        _profitUnitInput.TextChanged += (_, _) => OnTriggerInputChanged();
        _triggerHint = CreateTriggerHintPanel();
        var row = TradeFormLayout.FieldRow("止损触发价", [_triggerPriceInput, _profitUnitInput, _triggerHint]);
        // Relies on FieldRow returning a StackPanel whose first child is its label text block. The
        // cast lets UpdateStopTypeState rename the label per stop type.
        _triggerLabel = (FxTextBlock)((StackPanel)row).Children[0];
        return row;
    }

    /// <summary>触发价相关输入的统一变更入口。</summary>
    private void OnTriggerInputChanged()
    {
        // The hint is drawn before validation, so a validation error can overwrite it through
        // SetTriggerHintText.
        UpdateTriggerHint();
        ValidateInputs();
        UpdateSummary();
    }

    /// <summary>校验当前输入并刷新各输入的错误状态，返回首条错误原因，合法时返回 null。</summary>
    private string? ValidateInputs()
    {
        // Validation both returns the first error and updates the visual error state of every
        // input. Its side effects run on every input change, not just on submit.
        var st = SelectedStopType();
        // A break-even order with no base price fails at once, before any error flags or reason
        // texts are updated.
        if (st == StopType.BreakEvent && ResolveBreakEvenBasePrice() <= 0)
            return "未取到该持仓的开仓均价，无法计算保本触发价";
        // Break-even validates the spread input. Stop loss and take profit validate the absolute
        // trigger price.
        var trigErr = st == StopType.BreakEvent
            ? ValidatePriceDiffRule(_profitUnitInput.Text, "盈利价差")
            : ValidateTriggerPriceRule(_triggerPriceInput.Text, st);
        // Only the visible trigger input is marked, so switching stop type never leaves an error
        // border on a hidden input.
        _triggerPriceInput.IsError = st != StopType.BreakEvent && trigErr is not null;
        _profitUnitInput.IsError = st == StopType.BreakEvent && trigErr is not null;
        var (priceType, orderPrice) = _orderPriceField.GetPriceInfo();
        var priceErr = priceType == OrderType.Limit && orderPrice <= 0 ? "请输入委托价" : null;
        // The pullback spread is checked only while tracking is active, which requires the slot to
        // be visible, which happens only for stop loss.
        var trackErr = _dynamicTrackSlot.IsVisible && _dynamicTrackCheck.IsChecked == true
            ? ValidatePriceDiffRule(_dynamicTrackInput.Text, "回撤价差")
            : null;
        _dynamicTrackInput.IsError = trackErr is not null;
        _trackReasonText.Text = trackErr ?? string.Empty;
        _trackReasonText.IsVisible = trackErr is not null;
        var volErr = ValidateVolumeRule(_volumeInput.Text);
        _volumeInput.IsError = volErr is not null;
        _volumeReasonText.Text = volErr ?? string.Empty;
        _volumeReasonText.IsVisible = volErr is not null;
        if (trigErr is not null) SetTriggerHintText(trigErr, "Brush.StatusError100");
        // Errors are reported in this order: trigger, tracking spread, limit price, volume.
        // SubmitAsync shows only this first one.
        return trigErr ?? trackErr ?? priceErr ?? volErr;
    }

    /// <summary>校验手数，空/0/负/超可用量分别提示，合法返回 null。</summary>
    private string? ValidateVolumeRule(string? text)
    {
        var raw = text?.Trim() ?? string.Empty;
        if (raw.Length == 0) return "请输入手数";
        // Full-width digits, spaces inside the number and symbols all fail invariant integer
        // parsing, so they get the same prompt as an empty input.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return "请输入手数"; // 非数字，全角/空格/符号
        if (value <= 0) return "手数不可为0";
        // The upper bound is read back from the stepper's Maximum, which ApplyVolumeRange sets to
        // the available volume.
        var available = (int)_volumeInput.Maximum;
        return value > available ? $"手数不能超过可用{available}手" : null;
    }

    /// <summary>校验触发价：空值、最小变动价位对齐，以及相对最新价已触发时按持仓盈亏与方向提示。</summary>
    private string? ValidateTriggerPriceRule(string? text, StopType stopType)
    {
        var raw = text?.Trim() ?? string.Empty;
        if (raw.Length == 0) return "请输入价格";
        // A value that is not blank but cannot be parsed returns no message here.
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)) return null;
        var price = (double)value;
        var step = ResolvePriceStep();
        // Example with step 0.2: 3512.4 passes, while 3512.5 gives "需是最小变动价位0.2的整数倍".
        if (!StopOrderPositionRules.IsAlignedToPriceStep(price, step))
            return "需是最小变动价位" + FormatStep(step) + "的整数倍";
        // A message is produced only when a compare price exists and StopOrderPositionRules
        // reports that the trigger has already been reached for this stop type and side.
        if (stopType == StopType.BreakEvent || !TryResolveComparePrice(out var comparePrice) ||
            !StopOrderPositionRules.IsTriggerPriceReached(stopType, price, comparePrice, _position.IsLong))
            return null; // 保本类型独立填价差，此处不接管校验
        // A long stop loss and a short take profit trigger on a falling price, so they require "<"
        // the last price. A long take profit and a short stop loss require ">".
        var falling = _position.IsLong == (stopType == StopType.StopLoss);
        // The prefix combines floating profit or loss, measured against the aligned cost, with the
        // position side. Example: "【浮亏多仓】止损价需 < 最新价".
        var directionTag = (IsFloatingProfit(comparePrice) ? "浮盈" : "浮亏") +
            (_position.IsLong ? "多" : "空") + "仓";
        var orderName = stopType == StopType.StopLoss ? "止损" : "止盈";
        return $"【{directionTag}】{orderName}价需 {(falling ? "<" : ">")} 最新价";
    }

    /// <summary>校验固定价格差：空/非正/未对齐步长，合法时返回 null。</summary>
    private string? ValidatePriceDiffRule(string? text, string name)
    {
        var raw = text?.Trim() ?? string.Empty;
        if (raw.Length == 0) return "请输入" + name;
        if (!decimal.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out var value)) return null;
        // Zero and negative values get separate messages. Example with step 0.5: a spread of 1.2
        // fails alignment, while 1.5 passes.
        if (value == 0) return name + "不可为0";
        if (value < 0) return name + "不能为负";
        var step = ResolvePriceStep();
        return StopOrderPositionRules.IsAlignedToPriceStep((double)value, step) ? null : name + "需是最小变动价位" + FormatStep(step) + "的整数倍";
    }

    /// <summary>取用于比较的最新价，最新价无效时回退昨收价。</summary>
    private bool TryResolveComparePrice(out double price)
    {
        price = 0;
        if (_lastQuote is null) return false;
        // The previous close replaces an unusable last price, for example before the first trade
        // of the session. If neither price is positive and finite, the method reports failure.
        price = IsUsablePrice(_lastQuote.LastPrice) ? _lastQuote.LastPrice : _lastQuote.PreClosePx;
        return IsUsablePrice(price);
    }

    /// <summary>判断当前是否浮盈：多头成本价低于最新价为盈，空头反之。</summary>
    private bool IsFloatingProfit(double lastPrice)
    {
        var cost = ResolveDisplayCostPrice();
        // Uses the step-aligned display cost, so the profit wording matches the cost shown in the
        // position row.
        return _position.IsLong ? cost < lastPrice : cost > lastPrice;
    }

    /// <summary>格式化最小变动价位展示文案。</summary>
    private static string FormatStep(double step) => step.ToString("0.########", CultureInfo.InvariantCulture);

    /// <summary>构建动态追踪行，包含带说明图标的标题、回撤价差输入与错误提示。</summary>
    private Control BuildDynamicTrackRow()
    {
        _dynamicTrackInput = TradeFormLayout.FormStepper(96, "回撤价差");
        // Starts disabled. UpdateDynamicTrackState enables it only while tracking is active.
        _dynamicTrackInput.IsEnabled = false;
        _dynamicTrackInput.TextChanged += (_, _) =>
        {
            // Changing the spread immediately recomputes the tracked trigger price and then
            // revalidates.
            SyncTriggerPriceFromTrackUnit();
            ValidateInputs();
        };
        _trackReasonText = TradeFormLayout.Hint(string.Empty);
        _trackReasonText.SetForegroundKey("Brush.StatusError100");
        _trackReasonText.IsVisible = false;
        _trackReasonText.VerticalAlignment = VerticalAlignment.Center;
        var labelText = TradeFormLayout.InlineLabel("回撤价差");
        var infoIcon = new GalvaRiaIcon
        {
            IconKey = FigmaIconKeys.CommonInfo24,
            Width = OrderPriceStepperIconSize,
            Height = OrderPriceStepperIconSize,
            FillColorKey = "Brush.IconSecondary",
            HoverFillResourceKey = "Brush.IconPrimary",
            IsHitTestVisible = true
        };
        // The tooltip gives the tracking rule. SyncTriggerPriceFromTrackUnit applies it with the
        // current last price as the base.
        ToolTip.SetTip(infoIcon, "多头动态追踪的触发价 = 最高价 - 回撤价差；空头动态追踪的触发价 = 最低价 + 回撤价差");
        var label = new StackPanel { Orientation = Orientation.Horizontal, Width = 98, VerticalAlignment = VerticalAlignment.Center };
        label.SetSpacingMetric(ComponentMetricKeys.GapXs);
        label.Children.Add(labelText);
        label.Children.Add(infoIcon);
        _dynamicTrackRow = TradeFormLayout.Row();
        _dynamicTrackRow.SetSpacingMetric(ComponentMetricKeys.GapMd);
        _dynamicTrackRow.Children.Add(label);
        _dynamicTrackRow.Children.Add(_dynamicTrackInput);
        _dynamicTrackRow.Children.Add(_trackReasonText);
        return _dynamicTrackRow;
    }

    /// <summary>构建操作行：买卖方向、委托价格与手数，手数右侧带错误提示。</summary>
    private Control BuildOrderSection()
    {
        _volumeInput = TradeFormLayout.FormStepper(100, "1", MaxVolumeInputDigits);
        _volumeInput.DecimalPlaces = 0;
        _volumeInput.Step = 1m;
        _volumeInput.AllowEmptyText = false;
        // The value is not clamped on commit, so an out-of-range volume stays visible and
        // ValidateVolumeRule reports it instead of it being silently corrected.
        _volumeInput.ClampValueOnCommit = false;
        // Called before any TextChanged handler is attached, so setting the initial value triggers
        // no validation against controls that do not yet exist.
        ApplyVolumeRange();
        _volumeInput.TextChanged += (_, _) => ValidateInputs();
        // Volume affects the hint's estimated profit and margin share as well as validation.
        _volumeInput.TextChanged += (_, _) => UpdateTriggerHint();
        _volumeReasonText = TradeFormLayout.Hint(string.Empty);
        _volumeReasonText.SetForegroundKey("Brush.StatusError100");
        _volumeReasonText.IsVisible = false;
        _volumeReasonText.VerticalAlignment = VerticalAlignment.Center;

        _orderPriceField = new PriceInputField(
            allowMiddlePrice: false,
            label: string.Empty,
            cardHeight: 32,
            stepperButtonHeight: OrderPriceStepperButtonHeight,
            stepperIconSize: OrderPriceStepperIconSize)
        {
            MinTick = (decimal)ResolvePriceStep(),
            ResolveSpecialPrice = ResolveSpecialPrice,
            Width = 96
        };
        _orderPriceField.SetNormalBackgroundKey("Brush.SurfaceSecondary");
        _orderPriceField.ValueChanged += _ => UpdateSummary();
        _orderPriceField.PriceTypeChanged += _ => UpdateSummary();

        _volumeInput.TextChanged += (_, _) => UpdateSummary();
        var lots = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        lots.SetSpacingMetric(ComponentMetricKeys.GapXs);
        lots.Children.Add(_volumeInput);
        lots.Children.Add(TradeFormLayout.InlineLabel("手"));
        lots.Children.Add(_volumeReasonText);
        return TradeFormLayout.FieldRow("操作", [BuildDirectionCombo(), _orderPriceField, lots]);
    }

    /// <summary>构建买卖方向选择器，选项由当前合约的可切换买卖侧决定。</summary>
    private Control BuildDirectionCombo()
    {
        _directionCombo = TradeFormLayout.FormCombo(Array.Empty<string>());
        _directionCombo.Width = 96;
        // The combo is filled before SelectionChanged is attached, so the initial selection does
        // not reach OnDirectionChanged.
        RebuildDirectionCombo();
        _directionCombo.SelectionChanged += (_, _) => OnDirectionChanged();
        return _directionCombo;
    }

    /// <summary>按当前合约的可切换买卖侧重建买卖方向选择器项，仅一个买卖方向时不展开下拉箭头。</summary>
    private void RebuildDirectionCombo()
    {
        var sides = SidesOfCurrentSymbol();
        // The flag is reset in finally, so an exception during repopulation cannot leave direction
        // changes permanently ignored.
        _suppressSelectionReload = true;
        try
        {
            _directionCombo!.Items.Clear();
            foreach (var side in sides)
                _directionCombo.Items.Add(BuildCloseSideText(side));
            // Selects the side matching the current position. If none matches, the first entry is
            // selected, and -1 is used only when the list is empty.
            var position = 0;
            for (var i = 0; i < sides.Count; i++)
                if (sides[i].IsLong == _position.IsLong) { position = i; break; }
            _directionCombo.SelectedIndex = sides.Count > 0 ? position : -1;
            // With a single side the combo is disabled, its arrow is hidden and the text spreads
            // into the arrow column.
            var hasSwitch = sides.Count > 1;
            _directionCombo.IsEnabled = hasSwitch;
            _directionCombo.IsDropDownGlyphVisible = hasSwitch;
            _directionCombo.ExpandSelectionContentIntoGlyphColumn = !hasSwitch;
        }
        finally
        {
            _suppressSelectionReload = false;
        }
    }

    /// <summary>当前合约的可切换买卖侧；编辑态固定为编辑目标方向。</summary>
    private IReadOnlyList<StopOrderPositionSnapshot> SidesOfCurrentSymbol()
    {
        // Edit mode offers only the edited position's side, so the order's direction cannot
        // change.
        if (_existing is not null) return new[] { _position };
        return _positions.Where(p => p.Symbol == _position.Symbol).ToList();
    }

    /// <summary>买卖方向选择框的平仓方向文案。</summary>
    private static string BuildCloseSideText(StopOrderPositionSnapshot position) =>
        position.IsLong ? "卖出平仓" : "买入平仓";

    /// <summary>合约被切换后重建表单默认值与行情订阅。</summary>
    private void OnContractChanged(string symbol)
    {
        var position = FindPosition(symbol);
        // Selecting the current contract again is a no-op, so the subscription is not churned.
        if (position is null || position.Symbol == _position.Symbol) return;
        // Unsubscribes while _code still names the old contract. The assignments below then
        // retarget the quote filters and price-step lookups.
        StopQuoteFeed();
        _position = position;
        _code = position.Code;
        // Clears the old contract's quote before any recomputation, so its prices cannot leak into
        // the new defaults.
        ClearQuoteSummary();
        _contractLots = ResolveContractLots();
        if (_contractSwitch is not null) RefreshContractDisplay();
        // Runs under the suppression flag, so the automatic selection change does not trigger a
        // second reload.
        RebuildDirectionCombo();
        // Step and decimal places must match the new contract before defaults are written into the
        // inputs.
        ApplyPriceStepMetrics();
        ApplyDefaultTrackUnit();
        ReloadForCurrentPosition();
        StartQuoteFeed();
    }

    /// <summary>买卖方向切换后按新的买卖侧重建持仓详情与默认值。</summary>
    private void OnDirectionChanged()
    {
        if (_suppressSelectionReload) return;
        var sides = SidesOfCurrentSymbol();
        var index = _directionCombo!.SelectedIndex;
        // Ignores out-of-range indexes and reselecting the current side. Only a real switch to the
        // opposite side replaces _position.
        if (index < 0 || index >= sides.Count || sides[index].IsLong == _position.IsLong) return;
        _position = sides[index];
        RefreshContractDisplay();
        ReloadForCurrentPosition();
    }

    /// <summary>按当前持仓方向重建持仓详情与方向相关默认值。</summary>
    private void ReloadForCurrentPosition()
    {
        // The position row is replaced wholesale rather than patched, since the direction color,
        // volumes, cost and profit all change.
        _positionRowHost!.Content = BuildPositionRow();
        // Resets the volume to the new side's available count before validation runs.
        ApplyVolumeRange();
        ApplyDefaultTriggerValues();
        SyncTriggerPriceFromTrackUnit();
        UpdateTriggerHint();
        ValidateInputs();
        UpdateSummary();
    }

    /// <summary>构建有效期下拉，选项来自 ConditionValidPeriods 的展示顺序。</summary>
    private Control BuildValidPeriodCombo()
    {
        _validPeriodCombo = TradeFormLayout.FormCombo(Array.Empty<string>());
        _validPeriodCombo.Width = 150;
        foreach (var period in ConditionValidPeriods.DisplayOrder)
            _validPeriodCombo.Items.Add(ConditionValidPeriods.GetDisplayName(period));
        // Index 0 is only a starting value. ApplyDefaults then selects the configured validity, or
        // the existing order's validity.
        _validPeriodCombo.SelectedIndex = 0;
        return _validPeriodCombo;
    }

    /// <summary>构建风险提示行：提示文本后接风险揭示链接，可换行。</summary>
    private Control BuildRiskTip()
    {
        // The warning text and the disclosure link sit in a WrapPanel, so they wrap together when
        // the window is narrow.
        var tipText = TradeFormLayout.Hint("提示：止损止盈单不保证成交，50%的概率成交在对手价，与触发价有1个点或更多的交易滑点。详见：");
        var linkRun = TradeFormLayout.RiskDisclosureLink(this);
        var tipPanel = new WrapPanel { Orientation = Orientation.Horizontal };
        tipPanel.Children.Add(tipText);
        tipPanel.Children.Add(linkRun);
        tipPanel.Margin = new Thickness(OrderPriceStepperIconSize, 0, OrderPriceStepperIconSize, 0);
        return tipPanel;
    }

    /// <summary>构建底栏提交入口：修改态为「保存」，新建态为「创建损盈单」。</summary>
    private Control BuildFooter()
    {
        _submitButton = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Primary,
            Content = _existing is null ? "创建损盈单" : "保存",
            Width = FooterButtonWidth,
            Height = 32,
            CornerRadius = new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusSm])
        };
        // The async handler awaits SubmitAsync, and SubmitAsync handles its own exceptions.
        _submitButton.Click += async (_, _) => await SubmitAsync();
        var footerPendingText = new FxTextBlock { Text = "待确认：", VerticalAlignment = VerticalAlignment.Center };
        footerPendingText.SetFontSizeKey(FontKeys.Smaller);
        footerPendingText.SetForegroundKey("Brush.TextPrimary");
        footerPendingText.FontWeight = FontWeight.Normal;
        _summaryHost = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var summaryGroup = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        summaryGroup.Children.Add(footerPendingText);
        summaryGroup.Children.Add(_summaryHost);
        // The summary width is capped from the window width so it leaves room for the button in
        // the sticky footer.
        return TradeFormLayout.StickyFooter(summaryGroup, _submitButton, TradeFormLayout.SummaryMaxWidth(EditWindowWidth));
    }

    #endregion

    #region 摘要与状态联动

    /// <summary>更新底部摘要。</summary>
    private void UpdateSummary()
    {
        // Returns until BuildFooter has created the host, since BuildFooter runs last in
        // BuildContent.
        if (_summaryHost is null) return;
        TradeFormLayout.FillSummary(_summaryHost, BuildSummarySegments());
    }

    /// <summary>构建底部摘要分段：触发条件、委托价、平仓方向、合约与手数，涨跌与方向按色板着色。</summary>
    private List<TradeFormLayout.SummarySegment> BuildSummarySegments()
    {
        var segments = new List<TradeFormLayout.SummarySegment>();
        var name = _code.IsBad ? string.Empty : _code.GetChineseName();
        var price = _orderPriceField.DisplayText;
        var volume = ParseDecimal(_volumeInput.Text);
        // An empty segment list clears the summary whenever the name, price text or volume is
        // missing.
        if (string.IsNullOrEmpty(name) || string.IsNullOrWhiteSpace(price) || volume <= 0) return segments;
        var st = SelectedStopType();
        var pre = new List<TradeFormLayout.SummarySegment>();
        if (st == StopType.BreakEvent)
        {
            var diff = ParseDecimal(_profitUnitInput.Text);
            // Example for break even: a spread of 1.5 gives "当盈利价差达到 1.5 时，以{price} ".
            if (diff <= 0) return segments;
            pre.Add(new TradeFormLayout.SummarySegment($"当盈利价差达到 {diff:0.##} 时，以{price} "));
        }
        else
        {
            var trigger = ParseDecimal(_triggerPriceInput.Text);
            if (trigger <= 0) return segments;
            // Example for a long stop loss with trigger 3480: "当价格" then "跌至" in the fall color,
            // then " 3480 时，以{price} ".
            var falling = _position.IsLong == (st == StopType.StopLoss);
            pre.Add(new TradeFormLayout.SummarySegment("当价格"));
            pre.Add(new TradeFormLayout.SummarySegment(falling ? "跌至" : "涨至", falling ? "Brush.DataFall" : "Brush.DataRise"));
            pre.Add(new TradeFormLayout.SummarySegment($" {FormatPrice((double)trigger)} 时，以{price} "));
        }
        var tail = _directionCombo?.SelectedItem?.ToString() ?? string.Empty;
        // The close-side text is colored opposite to the position: selling to close a long uses
        // the fall color, buying to close a short uses the rise color.
        pre.Add(new TradeFormLayout.SummarySegment(tail, _position.IsLong ? "Brush.DataFall" : "Brush.DataRise"));
        pre.Add(new TradeFormLayout.SummarySegment($" {name} {volume:0.##}手"));
        return pre;
    }

    /// <summary>止损/止盈/保本类型切换后的总状态入口：切换触发输入显隐与标签，回填默认委托类型与默认值。</summary>
    private void UpdateStopTypeState()
    {
        var stopType = SelectedStopType();
        var breakEven = stopType == StopType.BreakEvent;
        // The tracking switch is shown only for stop loss. Hiding it also deactivates tracking
        // everywhere, because each check also requires the slot to be visible.
        _dynamicTrackSlot.IsVisible = stopType == StopType.StopLoss;
        _triggerPriceInput.IsVisible = !breakEven;
        _profitUnitInput.IsVisible = breakEven;
        _triggerLabel.Text = stopType == StopType.StopProfit ? "止盈触发价" : stopType == StopType.BreakEvent ? "盈利价差" : "止损触发价";
        // The placeholder mirrors the label text for the selected type.
        _triggerPriceInput.PlaceholderText = _triggerLabel.Text;
        // Order matters: the price type and triggers are filled first, then
        // UpdateDynamicTrackState may replace the trigger with the tracked value, and only then
        // are the hint, validation and summary refreshed.
        ApplyDefaultOrderPriceType(stopType);
        ApplyDefaultTriggerValues();
        UpdateDynamicTrackState();
        UpdateTriggerHint();
        ValidateInputs();
        UpdateSummary();
    }

    /// <summary>更新动态追踪行显示、输入可用状态与自动触发价计算。</summary>
    private void UpdateDynamicTrackState()
    {
        // Tracking counts as active only when the slot is visible and the switch is on. A hidden
        // but checked switch therefore has no effect.
        var active = _dynamicTrackSlot.IsVisible && _dynamicTrackCheck.IsChecked == true;
        _dynamicTrackRow.IsVisible = active;
        _dynamicTrackInput.IsEnabled = active;
        // The trigger price is computed while tracking, so manual edits are blocked.
        _triggerPriceInput.IsEnabled = !active;
        SyncTriggerPriceFromTrackUnit();
        ValidateInputs();
    }

    /// <summary>止损单开启动态追踪时，按基准价与回撤价差计算触发价：多头减价差，空头加价差。</summary>
    private void SyncTriggerPriceFromTrackUnit()
    {
        // Any type other than stop loss, or tracking being off, leaves the trigger price as the
        // user typed it.
        if (SelectedStopType() != StopType.StopLoss || !_dynamicTrackSlot.IsVisible || _dynamicTrackCheck.IsChecked != true) return;
        // With no quote, or no positive last or previous-close price, the trigger is left
        // unchanged.
        if (!TryResolveTrackBasePrice(out var basePrice)) return;
        var sign = _position.IsLong ? -1m : 1m;
        // Example: last price 3500 with a spread of 20 gives 3480 for a long position and 3520 for
        // a short one. An unparsable spread counts as 0.
        var target = basePrice + sign * ParseDecimal(_dynamicTrackInput.Text);
        _triggerPriceInput.Value = target;
    }

    /// <summary>解析动态追踪计算基准，现价合法时使用现价，否则回退昨日收盘价。</summary>
    private bool TryResolveTrackBasePrice(out decimal basePrice)
    {
        basePrice = 0;
        if (_lastQuote is null) return false;
        // Unlike TryResolveComparePrice, this only checks for NaN and non-positive values before
        // falling back to the previous close.
        var price = double.IsNaN(_lastQuote.LastPrice) || _lastQuote.LastPrice <= 0
            ? _lastQuote.PreClosePx
            : _lastQuote.LastPrice;
        if (double.IsNaN(price) || price <= 0) return false;
        basePrice = (decimal)price;
        return true;
    }

    /// <summary>触发价右侧价差提示，平多：盈=触发价-成本价，亏=成本价-触发价；平空反之。保本单按独立价差口径单独处理。</summary>
    private void UpdateTriggerHint()
    {
        var st = SelectedStopType();
        // For break even the value is the spread itself. Otherwise it is the trigger price, which
        // is turned into a spread from the cost below.
        var diff = (double)(st == StopType.BreakEvent ? ParseDecimal(_profitUnitInput.Text) : ParseDecimal(_triggerPriceInput.Text));
        if (diff <= 0)
        {
            _triggerHint.Children.Clear();
            return;
        }
        double target; bool profit;
        if (st == StopType.BreakEvent)
        {
            // Break even always shows the entered spread as a profit.
            target = diff;
            profit = true;
        }
        else
        {
            var cost = ResolveDisplayCostPrice();
            if (cost <= 0)
            {
                _triggerHint.Children.Clear();
                return;
            }
            // Example: a long position with cost 3500 and trigger 3450 gives a spread of 50 marked
            // as a loss. A trigger of 3550 gives 50 marked as a profit.
            target = Math.Abs(diff - cost);
            profit = _position.IsLong ? diff > cost : diff < cost;
        }
        // 手数为合法正数时追加预估盈亏与保证金占比，预估=价差*合约乘数*手数，格式 "价差 5.84 预计盈利 948 占比 2.34%"
        var volume = ParseInt(_volumeInput.Text, 0);
        var targetText = target.ToString("0.####", CultureInfo.InvariantCulture);
        _triggerHint.Children.Clear();
        AddTriggerHintSegment("价差", "Brush.TextTertiary");
        AddTriggerHintSegment(targetText, "Brush.TextPrimary");
        // Without a multiplier or a positive whole volume, only the spread segments remain.
        if (_contractLots <= 0 || volume <= 0) return;
        var profitKey = profit ? "Brush.DataRise" : "Brush.DataFall";
        // Continuing the example: spread 50 × multiplier 10 × 2 lots gives an estimated 1000.
        var estimated = target * _contractLots * volume;
        AddTriggerHintSegment(profit ? "预计盈利" : "预计亏损", "Brush.TextTertiary");
        AddTriggerHintSegment(estimated.ToString("0", CultureInfo.InvariantCulture), profitKey);
        if (!TryResolveClosingMargin(volume, out var closingMargin)) return;
        // With a closing margin of 4800, 1000/4800 rounds to 0.2083, which is shown as "20.83%".
        var percent = Math.Round(estimated / closingMargin, 4) * 100;
        AddTriggerHintSegment("占比", "Brush.TextTertiary");
        AddTriggerHintSegment(percent.ToString("0.00", CultureInfo.InvariantCulture) + "%", profitKey);
    }

    /// <summary>按平仓手数折算保证金：total*volume/totalVolume，仅期货具备有效持仓保证金。</summary>
    private bool TryResolveClosingMargin(int volume, out double closingMargin)
    {
        closingMargin = 0;
        // Futures only, and it needs a positive margin, total volume and closing volume. Otherwise
        // the hint stops after the estimate.
        if (_code.IsBad || _code.ProductClass != ProductClass.Futures || _position.Margin <= 0 || _position.TotalVolume <= 0 || volume <= 0) return false;
        // The margin is pro-rated by the closing share. Example: a margin of 12000 over 5 lots,
        // closing 2 lots, gives 4800.
        closingMargin = _position.Margin * volume / _position.TotalVolume;
        return closingMargin > 0;
    }

    /// <summary>触发价提示容器，多段纯文本各带色板前景。</summary>
    private static FxStackPanel CreateTriggerHintPanel()
    {
        var panel = new FxStackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        return panel;
    }

    /// <summary>覆盖提示为单段纯文本（错误提示）。</summary>
    private void SetTriggerHintText(string text, string brushKey)
    {
        // Replaces the whole hint, so a validation error hides the spread and estimate segments
        // until the input becomes valid.
        _triggerHint.Children.Clear();
        AddTriggerHintSegment(text, brushKey);
    }

    /// <summary>追加一段带色板前景的提示文本。</summary>
    private void AddTriggerHintSegment(string text, string brushKey)
    {
        // Each segment is a separate text block, so every part can carry its own color.
        var block = TradeFormLayout.Hint(string.Empty);
        block.Text = text;
        block.SetForegroundKey(brushKey);
        _triggerHint.Children.Add(block);
    }
    #endregion

    #region 默认值回填与初始化

    /// <summary>
    /// 按交易设置回填有效期；编辑态以已有损盈单覆盖并锁定类型，随后回填默认回撤价差并刷新类型状态。
    /// </summary>
    private void ApplyDefaults()
    {
        // The configured validity is stored as a display name and converted to an enum and then to
        // an index. Edit mode overwrites it right after.
        var config = ServiceLocator.GetService<IConfigAccessor>().GetProperty<TradeSettingsConfig, TradeStopOrderSettings>(config => config.StopOrder);
        _validPeriodCombo.SelectedIndex = ConditionValidPeriods.IndexOf(ConditionValidPeriods.FromDisplayName(config.Validity));
        if (_existing is not null)
        {
            ApplyExisting(_existing);
            // Locking the type after filling it keeps the order's stop type fixed while editing.
            _stopTypeSelector.IsLocked = true;
        }
        // Called before UpdateStopTypeState, so a newly shown stop loss already has a pullback
        // default when tracking is switched on. Both fill methods do nothing in edit mode.
        ApplyDefaultTrackUnit();
        UpdateStopTypeState();
    }

    /// <summary>按已有损盈单回填表单。</summary>
    private void ApplyExisting(StopOrderInfo order)
    {
        // Sets the selector without raising SelectionChanged. An unknown StopType gives FindIndex
        // -1, which Math.Max turns into 0, meaning stop loss.
        _stopTypeSelector.SetSelectedIndexSilently(Math.Max(0, Array.FindIndex(StopTypeOptions, o => o.StopType == order.StopType)));
        if (order.TriggerPrice > 0) _triggerPriceInput.Value = (decimal)order.TriggerPrice;
        var existingActive = Math.Abs(order.DynamicTrackUnit) > double.Epsilon;
        // DynamicTrackUnit carries the profit spread for break-even orders and the pullback spread
        // for tracked stop-loss orders. A non-zero value is what marks tracking as on.
        if (order.StopType == StopType.BreakEvent) _profitUnitInput.Value = (decimal)order.DynamicTrackUnit;
        else if (order.StopType == StopType.StopLoss)
        {
            _dynamicTrackCheck.IsChecked = existingActive;
            if (existingActive) _dynamicTrackInput.Value = (decimal)order.DynamicTrackUnit;
        }
        var available = Math.Max(1, _position.AvailableVolume);
        // Example: an order volume of 8 with 5 available gives 5. With no available volume the
        // value becomes 1.
        _volumeInput.Value = Math.Max(1, Math.Min(order.Volume, available));
        ApplyOrderPriceType(order.OrderType, order.OrderPrice);
        // The stored valid days are mapped back to a period and then to the combo index.
        _validPeriodCombo.SelectedIndex = ConditionValidPeriods.IndexOf(ConditionValidPeriods.FromValidDays(order.ValidDays));
    }

    #endregion

    #region 提交

    /// <summary>发起提交损盈单请求，成功后保存默认值、关窗并通知宿主；编辑态调用改单。</summary>
    private async Task SubmitAsync()
    {
        if (_submitting) return;
        var service = ServiceLocator.TryGetService<IStopOrderOpService>();
        if (service is null)
        {
            // The service is looked up on each submit, and its absence is reported before any
            // validation.
            await ShowErrorAsync("止盈止损服务不可用").ConfigureAwait(true);
            return;
        }
        // Validation runs again here because it returns the first message and also refreshes every
        // error flag for display.
        var error = ValidateInputs();
        if (error is not null)
        {
            // A volume error is shown as a non-blocking prompt anchored to this window. Every
            // other error opens a modal dialog.
            if (error == ValidateVolumeRule(_volumeInput.Text)) GalvaRiaGlobalPromptService.ShowError(error, anchorWindow: this);
            else await ShowErrorAsync(error).ConfigureAwait(true);
            return;
        }
        var command = BuildCommand();
        // The guard and the disabled button are set only after validation passes, so a rejected
        // form never locks the button.
        _submitting = true;
        _submitButton.IsEnabled = false;
        try
        {
            // The mode decides the call: no existing order means create, otherwise the existing
            // StopId is modified with the same command shape.
            var result = _existing is null
                ? await service.CreateAsync(command).ConfigureAwait(true)
                : await service.ModifyAsync(_existing.StopId, command).ConfigureAwait(true);
            // A null result is treated like an error result, and its message falls back to a
            // generic reason.
            if (result is null || result.IsError)
            {
                var message = result?.ErrorMsg ?? "未知原因";
                LogHelper.Trade.LogError("[StopOrderEditWindow] 提交失败：" + message);
                await ShowErrorAsync(message).ConfigureAwait(true);
                return;
            }
            // Defaults are saved only after a successful call. The window closes before hosts are
            // notified, so their refresh runs with the dialog already gone.
            SaveDefaults(command);
            Close();
            await NotifySubmittedAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[StopOrderEditWindow] 提交异常：" + ex);
            await ShowErrorAsync("提交异常，请稍后重试").ConfigureAwait(true);
        }
        finally
        {
            _submitting = false;
            // Runs even after Close, so the guard and button state are restored on every path.
            _submitButton.IsEnabled = true;
        }
    }

    /// <summary>按订阅顺序逐个通知宿主刷新，单个回调失败仅记录日志。</summary>
    private async Task NotifySubmittedAsync()
    {
        var callbacks = SubmittedAsync;
        if (callbacks is null) return;
        // Walking the invocation list lets each handler's task be awaited in order. Invoking the
        // multicast delegate directly would return only the last handler's task.
        foreach (Func<Task> callback in callbacks.GetInvocationList())
        {
            try { await callback().ConfigureAwait(true); }
            catch (Exception ex) { LogHelper.Trade.LogError("[StopOrderEditWindow] 提交后的宿主刷新失败：" + ex); }
        }
    }

    /// <summary>组装当前输入对应的损盈单命令。</summary>
    private StopOrderCommand BuildCommand()
    {
        var stopType = SelectedStopType();
        // The trigger and dynamic unit come from ResolveTrigger, so break-even orders send a
        // computed trigger price rather than the spread.
        var (target, dynamicUnit) = ResolveTrigger(stopType);
        return new StopOrderCommand
        {
            Account = _account,
            Symbol = _position.Symbol,
            ExchangeId = _code.IsBad ? string.Empty : _code.Exchange.ToString(),
            StopType = stopType,
            TriggerPrice = target,
            DynamicTrackUnit = dynamicUnit,
            Side = StopOrderPositionRules.ResolveSide(_position.IsLong),
            Offset = _position.Offset,
            OrderType = _orderPriceField.GetPriceInfo().PriceType,
            OrderPrice = (double)_orderPriceField.GetPriceInfo().PriceValue,
            Volume = ParseInt(_volumeInput.Text, 1),
            ValidDays = (int)SelectedValidPeriod(),
            IsOption = !_code.IsBad && _code.ProductClass == ProductClass.Option
        };
    }

    /// <summary>得到本次提交写入命令的触发价与价差，保本类型按持仓均价公式换算，其余类型直接取表单值。</summary>
    private (double Trigger, double DynamicUnit) ResolveTrigger(StopType stopType)
    {
        if (stopType == StopType.BreakEvent)
        {
            var diff = (double)ParseDecimal(_profitUnitInput.Text);
            // The base price and step are passed to StopOrderPositionRules, which turns the spread
            // into an absolute trigger for the position side. The spread is also sent as
            // DynamicTrackUnit.
            return (StopOrderPositionRules.ResolveBreakEvenTrigger(ResolveBreakEvenBasePrice(), diff, _position.IsLong, ResolvePriceStep()), diff);
        }
        var trigger = (double)ParseDecimal(_triggerPriceInput.Text);
        // A stop loss without tracking sends a unit of 0, which ApplyExisting later reads as
        // tracking off.
        var dynUnit = stopType == StopType.StopLoss && _dynamicTrackCheck.IsChecked == true ? (double)ParseDecimal(_dynamicTrackInput.Text) : 0;
        return (trigger, dynUnit);
    }

    /// <summary>保本单的计算基准价：开仓均价优先，缺取时回退持仓均价。</summary>
    private double ResolveBreakEvenBasePrice() => _position.OpenAvgPrice > 0 ? _position.OpenAvgPrice : _position.HoldAvgPrice;

    /// <summary>从行情服务按委托价格类型取对应价格，无效时返回 null。</summary>
    private decimal? ResolveSpecialPrice(OrderType orderType)
    {
        if (_quoteService is null || _code.IsBad) return null;
        var side = StopOrderPositionRules.ResolveSide(_position.IsLong);
        // Only a positive quote price is returned. Otherwise the price field gets null for the
        // requested price type.
        return _quoteService.GetOrderQuote(_code.InstrumentId, _code.Exchange, orderType, side, out var price) && price > 0
            ? (decimal)price : null;
    }

    /// <summary>设置委托价格类型，限价且价格有效时回填价格。</summary>
    private void ApplyOrderPriceType(OrderType orderType, double limitPrice = 0)
    {
        _orderPriceField.SetPriceType(orderType);
        // The price value is written only for limit orders with a positive price. Other types get
        // their price through ResolveSpecialPrice.
        if (orderType == OrderType.Limit && limitPrice > 0) _orderPriceField.Value = (decimal)limitPrice;
    }

    /// <summary>新建态按损盈类型回填交易设置中的默认委托价格类型。</summary>
    private void ApplyDefaultOrderPriceType(StopType stopType)
    {
        // Edit mode keeps the order's own price type, which ApplyExisting has already set.
        if (_existing is not null) return;
        var config = ServiceLocator.GetService<IConfigAccessor>().GetProperty<TradeSettingsConfig, TradeStopOrderSettings>(config => config.StopOrder);
        // Take profit uses the profit default, and both stop loss and break even use the loss
        // default.
        ApplyOrderPriceType(stopType == StopType.StopProfit ? config.ProfitOrderPriceType : config.LossOrderPriceType);
    }

    /// <summary>提交成功后保存默认值：非限价时按损盈类型保存委托价格类型，并保存有效期；失败仅记录日志。</summary>
    private void SaveDefaults(StopOrderCommand command)
    {
        try
        {
            var configAccessor = ServiceLocator.GetService<IConfigAccessor>();
            // A limit order type is never saved as a default, so the stored default keeps the last
            // non-limit type used.
            if (command.OrderType != OrderType.Limit)
            {
                if (command.StopType == StopType.StopProfit)
                    configAccessor.SetProperty<TradeSettingsConfig, OrderType>(config => config.StopOrder.ProfitOrderPriceType, command.OrderType);
                else
                    configAccessor.SetProperty<TradeSettingsConfig, OrderType>(config => config.StopOrder.LossOrderPriceType, command.OrderType);
            }
            // The validity is stored as its display name, which is the form ApplyDefaults reads
            // back.
            configAccessor.SetProperty<TradeSettingsConfig, string>(config => config.StopOrder.Validity, ConditionValidPeriods.GetDisplayName(SelectedValidPeriod()));
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[StopOrderEditWindow] 保存止盈止损默认值失败：" + ex);
        }
    }

    /// <summary>读取当前选中的止损/止盈/保本类型。</summary>
    private StopType SelectedStopType() => _stopTypeSelector.SelectedIndex is >= 0 and < 3
        ? StopTypeOptions[_stopTypeSelector.SelectedIndex].StopType : StopType.StopLoss;
    /// <summary>读取当前选中的有效期枚举。</summary>
    private ConditionValidPeriod SelectedValidPeriod() => (uint)_validPeriodCombo.SelectedIndex <
        (uint)ConditionValidPeriods.DisplayOrder.Count ? ConditionValidPeriods.DisplayOrder[_validPeriodCombo.SelectedIndex] : ConditionValidPeriod.CurrentTradingDay;

    /// <summary>
    /// 弹出阻断式错误提示，复用通用单按钮对话框。
    /// </summary>
    private Task ShowErrorAsync(string message) => GalvaRiaDialogService.ShowMessageAsync(
        this, _existing is null ? "新建止盈止损" : "修改止盈止损", message, "知道了", GalvaRiaOverlayTone.Error);

    #endregion

    #region 价格步长动态解析

    /// <summary>套用最小变动价位到三个价格输入框与委托价格字段，报价缺取时步长兜底为 1。</summary>
    private void ApplyPriceStepMetrics()
    {
        // Example: a step of 0.5 gives 1 decimal place and a stepper step of 0.5. With no variety
        // info the step is 1 and there are 0 places.
        var places = ResolveDecimalPlaces();
        var step = (decimal)ResolvePriceStep();
        // The uint casts in SelectedValidPeriod fold a SelectedIndex of -1 into a very large
        // value, so one comparison rejects both negative and too-large indexes and returns
        // ConditionValidPeriod.CurrentTradingDay.
        foreach (var input in new[] { _triggerPriceInput, _profitUnitInput, _dynamicTrackInput })
        {
            input.DecimalPlaces = places;
            input.Step = step;
        }
        // The order-price field gets the same tick, so its stepper moves by one price step.
        _orderPriceField.MinTick = step;
    }

    /// <summary>手数控件按当前持仓可用手数设置上下限（1 到可用量），默认值为可用量。</summary>
    private void ApplyVolumeRange()
    {
        // The lower bound of 1 keeps Minimum from exceeding Maximum when nothing is available,
        // giving a range of 1 to 1.
        var available = Math.Max(1, _position.AvailableVolume);
        _volumeInput.Minimum = 1m;
        _volumeInput.Maximum = available;
        // New selections default to closing the whole available volume.
        _volumeInput.Value = available;
    }

    /// <summary>新建态按类型回填触发默认值：保本单为止盈跳数×步长的价差，止损止盈按成本价与对应跳数计算触发价，缺成本价时清空。</summary>
    private void ApplyDefaultTriggerValues()
    {
        // Edit mode keeps the existing order's trigger values.
        if (_existing is not null) return;
        var step = ResolvePriceStep();
        var (lossTicks, profitTicks) = ResolveStopPoints();
        var st = SelectedStopType();
        if (st == StopType.BreakEvent)
        {
            // Example: a step of 0.2 with 5 profit ticks gives a break-even spread of 1.0.
            _profitUnitInput.Value = (decimal)(step * profitTicks);
            return;
        }
        var cost = _position.OpenAvgPrice > 0 ? _position.OpenAvgPrice : _position.HoldAvgPrice;
        // Without any average price there is nothing to offset from, so the trigger is cleared for
        // manual entry.
        if (cost <= 0) { ClearStepper(_triggerPriceInput); return; }
        var stopProfit = st == StopType.StopProfit;
        // The default trigger is computed by StopOrderPositionRules from the cost, step, tick
        // count and side. Take profit uses profit ticks, and the other types use loss ticks.
        _triggerPriceInput.Value = (decimal)StopOrderPositionRules.ResolveDefaultTriggerPrice(stopProfit, cost, step, stopProfit ? profitTicks : lossTicks, _position.IsLong);
    }

    /// <summary>新建态按止损跳数×步长回填回撤价差默认值。</summary>
    private void ApplyDefaultTrackUnit()
    {
        if (_existing is not null) return;
        var (lossTicks, _) = ResolveStopPoints();
        // Example: a step of 0.5 with 10 loss ticks gives a default pullback spread of 5.
        _dynamicTrackInput.Value = (decimal)(ResolvePriceStep() * lossTicks);
    }

    /// <summary>读取交易设置中的默认止损/止盈跳数，至少为 1。</summary>
    private static (int Loss, int Profit) ResolveStopPoints()
    {
        var settings = ServiceLocator.GetService<IConfigAccessor>().GetProperty<TradeSettingsConfig, TradeStopOrderSettings>(config => config.StopOrder);
        // Zero or negative settings are raised to 1 tick, so the defaults are never zero.
        return (Math.Max(1, settings.DefaultLossTicks), Math.Max(1, settings.DefaultProfitTicks));
    }

    /// <summary>清空定价输入框，供无成本价时手填兜底。</summary>
    private static void ClearStepper(FxNumericStepper input) { input.Value = 0m; input.Text = string.Empty; }

    /// <summary>读取当前合约的最小变动价位，缺取时兜底为 1。</summary>
    private double ResolvePriceStep()
    {
        if (_code.IsBad || VarietyManager.VarietyInfos is null) return 1;
        // The step is looked up by variety code. A missing entry or a non-positive step falls back
        // to 1.
        return VarietyManager.VarietyInfos.TryGetValue(_code.GetVarietyCode(), out var info) && info.PriceStep > 0
            ? info.PriceStep
            : 1;
    }

    /// <summary>把最小变动价位解析为小数位数，常见小位如 0.01 为 2，兜底上限 4 位。</summary>
    private int ResolveDecimalPlaces()
    {
        var step = ResolvePriceStep();
        for (var places = 0; places <= 4; places++)
        {
            var scaled = step * Math.Pow(10, places);
            // Example: 0.2 scales to 2 at one place, so the result is 1. Steps finer than 0.0001
            // fall through to the limit of 4 places.
            if (Math.Abs(scaled - Math.Round(scaled)) < 1e-9) return places;
        }
        return 4;
    }

    /// <summary>格式化价格文本，无效价格返回占位，行情行与摘要共用。</summary>
    private static string FormatPrice(double price) =>
        price <= 0 || double.IsNaN(price) || double.IsInfinity(price) ? "--" : price.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>构建上方带小标题的纵向组合控件。</summary>
    private static Control WithLabel(string label, Control content)
    {
        // The title uses a smaller font and the secondary color, and sits above the content with
        // an extra-small gap.
        var title = new FxTextBlock { Text = label };
        title.SetFontSizeKey(FontKeys.Smaller);
        title.SetForegroundKey("Brush.TextSecondary");
        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        panel.Children.Add(title);
        panel.Children.Add(content);
        return panel;
    }
    #endregion
}
