/*
 * Builds the take-profit/stop-loss offset section of the three-key order panel: two offset cards
 * with a shared unit menu, a dynamic-track input and a validity-period dropdown. Each offset is
 * kept as an integer tick count, converted to and from one of four display units (price
 * difference, ticks, percent of margin, amount) using the price step, decimal places and the
 * injected margin and lots resolvers. Programmatic refreshes raise a flag so the stepper change
 * handlers do not write rounded display values back into the ticks. A positive dynamic-track value
 * disables both offset cards and takes priority in the draft. The draft, confirm fields and
 * HasStrategy re-read the visible text and convert it back to ticks with the current unit. The
 * card grids switch between one and two columns as the control's width crosses a threshold.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Model.Models;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.Interface.Trade;
using GalvaRia.UI;
using static GalvaRia.CompositeControl.TradeControl.TradeFormLayout;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三键下单面板——附带止损「偏移」区（figma 144:14051 / 144:14052）。
/// 止盈止损策略：两张等宽字段卡——卡1「止盈价差 ▾ + 数字」/「止损价差 ▾ + 数字」、
/// 卡2「动态追踪  [n]」/「有效期 ▾」，以上标题后紧邻同屏（无校验提示区）。
/// 卡内标签旁单位通过弹出菜单切换（选中值=标题方向前缀 + 单位中文）；单位切换时
/// 数字 stepper 的 max/decimalPlaces/step 按单位改变，并把内部 tick 值换算成新单位的展示值
/// （差价/点数/百分比/金额四向，换算回 tick 时四舍五入为整数）。
/// 动态追踪：文本框内数值 &gt; 0 即生效，卡1 置灰；有效期为下拉框，默认「全年有效」。
/// </summary>
internal sealed class AttachedStopOffsetPanel : UserControl
{
    /// <summary>
    /// Fixed card, spinner, chevron and spacing sizes in device-independent units;
    /// AlignedFieldLeadingWidth becomes the label column width of the track and validity cards once
    /// the responsive layout runs.
    /// </summary>
    private const double CardHeight = 32;
    private const double ValueSpinnerColumnWidth = 30;
    private const double UnitComboChevronSize = 20;
    private const double PairSpacing = 8;
    private const double SectionTopSpacing = 8;
    private const double SectionTitleToFieldsSpacing = 6;
    private const double AlignedFieldLeadingWidth = 72;
    /// <summary>数值输入框占位文字，与条件单触发价格占位一致（默认态显示这 3 字，而非单位缩写 'Ticks' 这种英文占位）。</summary>
    private const string UnsetPlaceholderText = "未设置";
    /// <summary>单个字段框（「标签 + 数字」）的最小宽度；宽度足够时整行放两个框，不够时竖向堆叠为一个框。</summary>
    private const double PairColumnMinWidth = 132;
    /// <summary>两列单行模式的最小宽度；达到后双卡片同排放置，其他尺寸下保持单列。</summary>
    private const double TwoColumnMinWidth = 314;
    /// <summary>单位下拉面板展示的四个选项（figma 144:13306）。</summary>
    private static readonly string[] ProfitUnitLabels = ["止盈价差", "止盈点数", "止盈百分比", "止盈金额"];
    /// <summary>单位下拉面板展示的四个选项（figma 144:13306）。</summary>
    private static readonly string[] LossUnitLabels = ["止损价差", "止损点数", "止损百分比", "止损金额"];
    private const string SectionTitleText = "止盈止损策略";

    /// <summary>
    /// The member order must match the order of ProfitUnitLabels and LossUnitLabels, because the
    /// menu index is cast straight to this enum and back.
    /// </summary>
    private enum StopOffsetUnit
    {
        Differential,
        Ticks,
        Percent,
        Amount,
    }

    /// <summary>
    /// Called on every percent conversion; a throwing resolver is treated as a margin of zero by
    /// ResolveMarginOrZero.
    /// </summary>
    private readonly Func<decimal> _resolveMargin;
    private readonly Func<double> _resolveLots;
    /// <summary>
    /// Holds the profit and loss cards; ApplyPairColumns rebuilds its rows and columns when the
    /// column count changes.
    /// </summary>
    private readonly FxGrid _offsetGrid = new() { ColumnSpacing = PairSpacing, RowSpacing = PairSpacing };
    private readonly FxTextBlock _profitUnitText;
    private readonly FxTextBlock _lossUnitText;
    private readonly FxBorder _profitLabelTrigger;
    private readonly FxBorder _lossLabelTrigger;
    private readonly FxNumericStepper _profitValueInput;
    private readonly FxNumericStepper _lossValueInput;
    private readonly FxBorder _profitCard;
    private readonly FxBorder _lossCard;
    private readonly GalvaRiaIcon _profitChevron;
    private readonly GalvaRiaIcon _lossChevron;
    private readonly FxTextBlock _dynamicTrackLabel;
    private readonly FxNumericStepper _trackValueInput;
    private readonly FxGrid _trackGrid = new() { ColumnSpacing = PairSpacing, RowSpacing = PairSpacing };
    private readonly FxComboBox _validPeriodCombo;
    /// <summary>
    /// Assigned in BuildContent rather than the constructor, so it stays null until Content is
    /// built.
    /// </summary>
    private FxBorder _trackCard = null!;
    private FxBorder _validPeriodCard = null!;
    /// <summary>
    /// Inner label-plus-value rows of the track and validity cards, collected by BuildFieldCard so
    /// their label column can be fixed to one width.
    /// </summary>
    private readonly List<FxGrid> _singleColumnAlignedFieldCardLayouts = [];
    /// <summary>
    /// -1 is a sentinel that never equals 1 or 2, so the first ApplyResponsiveLayout call always
    /// lays out the grids.
    /// </summary>
    private int _columnCount = -1;
    /// <summary>内部 tick 值——单位无关的单一真值；单位切换时基于它换算展示值。</summary>
    private int _profitTicks;
    /// <summary>
    /// Loss-side counterpart of _profitTicks, kept in the same unit-free tick form.
    /// </summary>
    private int _lossTicks;
    /// <summary>
    /// True only while RefreshDisplayValues writes Value and Text, so the ValueChanged and
    /// TextChanged handlers skip updating the tick fields.
    /// </summary>
    private bool _isRefreshingDisplay;
    /// <summary>
    /// One unit is shared by both sides; picking a unit on either card switches the profit and loss
    /// cards together.
    /// </summary>
    private StopOffsetUnit _selectedUnit = StopOffsetUnit.Differential;
    /// <summary>
    /// Defaults of one price unit and two decimals apply until UpdatePricePrecision supplies the
    /// contract's values.
    /// </summary>
    private double _priceStep = 1;
    private int _decimalPlaces = 2;

    public AttachedStopOffsetPanel(Func<decimal> resolveMargin, Func<double> resolveLots)
    {
        // A null margin resolver yields zero, which makes every percent conversion produce 0; a
        // null lots resolver yields one lot.
        _resolveMargin = resolveMargin ?? (() => 0m);
        _resolveLots = resolveLots ?? (() => 1d);
        _profitUnitText = new FxTextBlock { Text = ProfitUnitLabels[0], VerticalAlignment = VerticalAlignment.Center };
        _lossUnitText = new FxTextBlock { Text = LossUnitLabels[0], VerticalAlignment = VerticalAlignment.Center };
        _profitUnitText.SetForegroundKey("Brush.TextSecondary");
        _lossUnitText.SetForegroundKey("Brush.TextSecondary");
        _profitValueInput = CreateEmbeddedValueStepper();
        _lossValueInput = CreateEmbeddedValueStepper();
        // Typed values become ticks in the current unit, clamped to int.MaxValue before the cast
        // because a decimal above the int range throws on conversion to int.
        _profitValueInput.ValueChanged += (_, _) =>
        {
            if (!_isRefreshingDisplay) _profitTicks = (int)Math.Min(DisplayToTicks(_profitValueInput.Value), int.MaxValue);
        };
        _lossValueInput.ValueChanged += (_, _) =>
        {
            if (!_isRefreshingDisplay) _lossTicks = (int)Math.Min(DisplayToTicks(_lossValueInput.Value), int.MaxValue);
        };
        // Leaving an input that holds 0 clears its text so the placeholder shows instead of a
        // literal zero.
        _profitValueInput.LostFocus += (_, _) => ClearInputIfZero(_profitValueInput);
        _lossValueInput.LostFocus += (_, _) => ClearInputIfZero(_lossValueInput);
        // When the user empties the box, the tick value is zeroed so an old offset cannot survive
        // behind the placeholder.
        _profitValueInput.TextChanged += (_, _) =>
        {
            if (!_isRefreshingDisplay) ClearTicksIfTextEmpty(_profitValueInput, ref _profitTicks);
        };
        _lossValueInput.TextChanged += (_, _) =>
        {
            if (!_isRefreshingDisplay) ClearTicksIfTextEmpty(_lossValueInput, ref _lossTicks);
        };
        _profitLabelTrigger = BuildUnitLabelTrigger(_profitUnitText, out _profitChevron);
        _lossLabelTrigger = BuildUnitLabelTrigger(_lossUnitText, out _lossChevron);
        _profitLabelTrigger.PointerPressed += (_, e) => OnUnitLabelPressed(e, _profitLabelTrigger, isProfitSide: true);
        _lossLabelTrigger.PointerPressed += (_, e) => OnUnitLabelPressed(e, _lossLabelTrigger, isProfitSide: false);
        _profitCard = BuildFieldCard(_profitLabelTrigger, _profitValueInput);
        _lossCard = BuildFieldCard(_lossLabelTrigger, _lossValueInput);
        _dynamicTrackLabel = InlineLabel("动态追踪");
        _dynamicTrackLabel.SetFontSizeKey(FontKeys.Smaller);
        _trackValueInput = CreateEmbeddedValueStepper();
        _trackValueInput.Value = 0;
        // Both value and text changes re-evaluate dynamic tracking, so typing a positive number
        // greys out the offset cards immediately.
        _trackValueInput.ValueChanged += (_, _) => UpdateDynamicTrackState();
        _trackValueInput.TextChanged += (_, _) => UpdateDynamicTrackState();
        _trackValueInput.LostFocus += (_, _) => ClearInputIfZero(_trackValueInput);
        _validPeriodCombo = FormCombo(BuildValidPeriodLabels());
        // The default selection is looked up by value rather than hard-coded, so it follows the
        // position of Forever.
        _validPeriodCombo.SelectedIndex = ConditionValidPeriods.IndexOf(ConditionValidPeriod.Forever);
        _validPeriodCombo.Variant = FxComboBoxVariant.TextMedium;
        _validPeriodCombo.IsEmbeddedInFieldCard = true;
        _validPeriodCombo.IsDropDownGlyphVisible = false;
        // Ranges are applied before RefreshDisplayValues so the initial text is formatted with the
        // unit's decimal places.
        ApplyStepperRangeForUnit(_profitValueInput, _selectedUnit);
        ApplyStepperRangeForUnit(_lossValueInput, _selectedUnit);
        RefreshDisplayValues();
        UpdateDynamicTrackState();
        // Content is built last because BuildContent places the cards and inputs created above.
        Content = BuildContent();
    }

    /// <summary>
    /// Reads the visible text, not the stored tick fields, so a value that displays as empty counts
    /// as no strategy.
    /// </summary>
    public bool HasStrategy => IsDynamicTracking || ReadCurrentTicks(_lossValueInput) > 0 || ReadCurrentTicks(_profitValueInput) > 0;

    /// <summary>
    /// Maps the selected display label back to a period and casts it to a day count; a missing
    /// selection is passed as an empty name.
    /// </summary>
    public int ValidDays => (int)ConditionValidPeriods.FromDisplayName(_validPeriodCombo.SelectedItem as string ?? string.Empty);

    /// <summary>合约切换时同步（内部 tick 数据已单位无关）——按新步长/位数刷新展示。</summary>
    public void UpdatePricePrecision(double priceStep, int decimalPlaces)
    {
        // A non-positive step is replaced by 1, which also keeps the divisions in DisplayToTicks
        // away from zero; negative decimal places become 0.
        _priceStep = priceStep > 0 ? priceStep : 1;
        _decimalPlaces = Math.Max(0, decimalPlaces);
        ApplyStepperRangeForUnit(_profitValueInput, _selectedUnit);
        ApplyStepperRangeForUnit(_lossValueInput, _selectedUnit);
        // The track stepper always follows the contract's price precision and step, independent of
        // the selected offset unit.
        _trackValueInput.DecimalPlaces = _decimalPlaces;
        _trackValueInput.Step = (decimal)_priceStep;
        // Ticks are unchanged; only the displayed values are recomputed, and an input that has
        // focus keeps the text being typed.
        RefreshDisplayValues();
    }

    /// <summary>合约切换时套用「止盈止损偏移默认值 = 目标合约 1 跳」（figma 144:13288）：将两侧止损/止盈偏移重置为 tick=1，
    /// 并立即按当前单位重新换算展示值；动态追踪与有效期保持不变。</summary>
    public void ApplyDefaultTicksOnContractChange()
    {
        _profitTicks = 1;
        _lossTicks = 1;
        // Focus preservation is turned off so both inputs are rewritten even if the user is
        // editing one.
        RefreshDisplayValues(preserveFocusedInput: false);
    }

    /// <summary>
    /// 偏移策略草稿：动态追踪（卡2 数字框内数值 &gt; 0）时只带追踪值；否则带止损/止盈 tick。
    /// </summary>
    public AttachedStopDraft GetDraft()
    {
        // A positive track value wins outright: the draft carries only the track value and ignores
        // any offsets.
        if (TryReadDynamicTrackValue(out var trackValue) && trackValue > 0)
        {
            return new AttachedStopDraft
            {
                StopOrderType = StopOrderType.DynamicTrack,
                DynamicTrackUnit = (double)trackValue,
            };
        }

        // Ticks are recomputed from the displayed text in the current unit, so what is sent
        // matches what the user sees.
        var lossTicks = ReadCurrentTicks(_lossValueInput);
        var profitTicks = ReadCurrentTicks(_profitValueInput);
        if (lossTicks <= 0 && profitTicks <= 0)
        {
            // 默认态：未输入任何偏移 = 未启用，返回空草稿。
            return new AttachedStopDraft();
        }

        // Either side may be zero here; Max clamps any negative parsed value to zero.
        return new AttachedStopDraft
        {
            StopOrderType = StopOrderType.LimitStopOrder,
            LossTicks = Math.Max(0, lossTicks),
            ProfitTicks = Math.Max(0, profitTicks),
        };
    }

    /// <summary>偏移策略在当前单位数据下一定可编码/可转换。</summary>
    public string? Validate() => null;

    public IReadOnlyList<(string Field, string Value)> GetConfirmFields()
    {
        // At most two rows are produced: one for dynamic tracking, or up to one each for profit
        // and loss.
        var fields = new List<(string Field, string Value)>(2);
        if (!HasStrategy)
        {
            return fields;
        }

        if (IsDynamicTracking)
        {
            fields.Add(("动态追踪", FormatInputValue(_trackValueInput)));
            return fields;
        }

        // The field name is the current unit label, so the row reads as, for example, the ticks
        // label beside "5".
        if (ReadCurrentTicks(_profitValueInput) > 0) fields.Add((_profitUnitText.Text ?? string.Empty, FormatInputValue(_profitValueInput)));
        if (ReadCurrentTicks(_lossValueInput) > 0) fields.Add((_lossUnitText.Text ?? string.Empty, FormatInputValue(_lossValueInput)));
        return fields;
    }

    /// <summary>数字框文本：按其自身 DecimalPlaces 格式化（如 2 位小数 13.45）。</summary>
    private static string FormatInputValue(FxNumericStepper input)
    {
        var value = input.Value;
        // For example, a value of 13.4 with two decimal places formats as "13.40", using invariant
        // culture so the decimal point is always a dot.
        return value.ToString("F" + input.DecimalPlaces.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    }

    private Control BuildContent()
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = SectionTopSpacing,
            Margin = new Thickness(0, SectionTopSpacing, 0, 0),
        };

        var title = new FxTextBlock { Text = SectionTitleText };
        title.SetForegroundKey("Brush.TextTertiary");
        title.SetFontSizeKey(FontKeys.Smaller);
        // Children are added once here; later layout changes only move them between grid cells.
        _offsetGrid.Children.Add(_profitCard);
        _offsetGrid.Children.Add(_lossCard);
        var titleAndFields = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            Spacing = SectionTitleToFieldsSpacing,
        };
        titleAndFields.Children.Add(title);
        titleAndFields.Children.Add(_offsetGrid);
        panel.Children.Add(titleAndFields);

        _trackCard = BuildFieldCard(_dynamicTrackLabel, _trackValueInput, alignTrailingInSingleColumn: true);
        _validPeriodCard = BuildFieldCard(InlineLabel("有效期"), BuildValidPeriodTrailing(), alignTrailingInSingleColumn: true);
        ConfigureValidPeriodCardInteraction(_validPeriodCard);
        _trackGrid.Children.Add(_trackCard);
        _trackGrid.Children.Add(_validPeriodCard);
        panel.Children.Add(_trackGrid);

        // Re-evaluated on every size change, but ApplyResponsiveLayout returns early unless the
        // column count actually changes.
        SizeChanged += (_, _) => ApplyResponsiveLayout();
        // Before the first layout pass Bounds.Width is 0, so the initial arrangement is
        // single-column.
        ApplyResponsiveLayout();
        return panel;
    }

    private void ApplyResponsiveLayout()
    {
        // For example, a width of 320 gives two columns and a width of 300 gives one; the boundary
        // 314 itself counts as two.
        var columnCount = Bounds.Width >= TwoColumnMinWidth ? 2 : 1;
        if (columnCount == _columnCount)
        {
            return;
        }

        _columnCount = columnCount;
        ApplyPairColumns(_offsetGrid, _profitCard, _lossCard, columnCount);
        ApplyPairColumns(_trackGrid, _trackCard, _validPeriodCard, columnCount);
        var alignedFieldLeadingWidth = new GridLength(AlignedFieldLeadingWidth);
        foreach (var layout in _singleColumnAlignedFieldCardLayouts)
        {
            // The label column is set to the same fixed width in both modes, replacing the Auto
            // width from BuildFieldCard so the track and validity values line up.
            layout.ColumnDefinitions[0].Width = alignedFieldLeadingWidth;
        }
    }

    private static void ApplyPairColumns(FxGrid grid, Control first, Control second, int columnCount)
    {
        // Definitions are cleared and rebuilt from scratch, so repeated calls do not accumulate
        // extra rows or columns.
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        // Two columns place both controls side by side in equal star columns; otherwise they stack
        // in two auto-height rows of one column.
        if (columnCount == 2)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(first, 0);
            Grid.SetColumn(first, 0);
            Grid.SetRow(second, 0);
            Grid.SetColumn(second, 1);
        }
        else
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Grid.SetRow(first, 0);
            Grid.SetColumn(first, 0);
            Grid.SetRow(second, 1);
            Grid.SetColumn(second, 0);
        }

        first.HorizontalAlignment = HorizontalAlignment.Stretch;
        second.HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    /// <summary>按 TradeFormLayout.FieldCard 构建：灰色填充 + 细边 + 圆角的水平字段卡（此文件内部私有，避免跨文件重复展开）。</summary>
    private FxBorder BuildFieldCard(Control leading, Control trailing, bool alignTrailingInSingleColumn = false)
    {
        // A small right padding reserved at the card edge next to the value control.
        const double emptyValueSpinnerWidth = 4;
        var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), VerticalAlignment = VerticalAlignment.Center };
        leading.VerticalAlignment = VerticalAlignment.Center;
        trailing.HorizontalAlignment = HorizontalAlignment.Stretch;
        trailing.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(leading);
        Grid.SetColumn(leading, 0);
        row.Children.Add(trailing);
        Grid.SetColumn(trailing, 1);
        // Only cards built with this flag take part in the shared label-width alignment in
        // ApplyResponsiveLayout.
        if (alignTrailingInSingleColumn)
        {
            _singleColumnAlignedFieldCardLayouts.Add(row);
        }
        var border = new FxBorder
        {
            Child = row,
            MinWidth = PairColumnMinWidth,
            Height = CardHeight,
            Padding = new Thickness(8, 0, emptyValueSpinnerWidth, 0),
            BorderThickness = new Thickness(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderXs)),
        };
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        border.SetBackgroundKey("Brush.SurfaceButtonBase");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// 「有效期」字段框右栏：下拉选择器（文本区）+ 下拉箭头。
    /// </summary>
    private Control BuildValidPeriodTrailing()
    {
        var chevron = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconSecondary", "Brush.IconSecondary")
        {
            Width = UnitComboChevronSize,
            Height = UnitComboChevronSize,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(_validPeriodCombo);
        Grid.SetColumn(_validPeriodCombo, 0);
        row.Children.Add(chevron);
        Grid.SetColumn(chevron, 1);
        return row;
    }

    /// <summary>
    /// 「有效期」卡订阅与理由行候选字段卡同款的交互：整框悬停变亮 + 手形光标，整框点击弹出下拉。
    /// 下拉打开时保持悬停底色，关闭后按指针是否仍在卡内恢复底色。
    /// </summary>
    private void ConfigureValidPeriodCardInteraction(FxBorder card)
    {
        card.Cursor = new Cursor(StandardCursorType.Hand);
        card.PointerEntered += (_, _) =>
        {
            // While the dropdown is open, entering or leaving the card leaves the hover background
            // in place; DropDownClosed decides the final color.
            if (!_validPeriodCombo.IsDropDownOpen)
            {
                card.SetBackgroundKey("Brush.SurfaceHover");
            }
        };
        card.PointerExited += (_, _) =>
        {
            if (!_validPeriodCombo.IsDropDownOpen)
            {
                card.SetBackgroundKey("Brush.SurfaceButtonBase");
            }
        };
        // Registered for the tunnel phase so the card sees the press before the combo and its
        // children do, and marking it handled stops their own handling.
        card.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(card).Properties.IsLeftButtonPressed || !_validPeriodCombo.IsEnabled)
            {
                return;
            }

            // Focus is moved to the combo before opening it so the open dropdown belongs to a
            // focused control.
            _validPeriodCombo.Focus();
            _validPeriodCombo.IsDropDownOpen = true;
            card.SetBackgroundKey("Brush.SurfaceHover");
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        _validPeriodCombo.DropDownOpened += (_, _) => card.SetBackgroundKey("Brush.SurfaceHover");
        // On close, the background depends on whether the pointer is still over the card: hover
        // color if it is, base color if it is not.
        _validPeriodCombo.DropDownClosed += (_, _) => card.SetBackgroundKey(card.IsPointerOver ? "Brush.SurfaceHover" : "Brush.SurfaceButtonBase");
    }

    /// <summary>
    /// 字段卡内联单位标签：纯文本标签 + 下拉 chevron（无"下拉框"视觉），二者间距取 GapXs。
    /// </summary>
    private static FxBorder BuildUnitLabelTrigger(FxTextBlock text, out GalvaRiaIcon chevron)
    {
        chevron = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconSecondary", "Brush.IconSecondary")
        {
            Width = UnitComboChevronSize,
            Height = UnitComboChevronSize,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = new FxStackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.SetSpacingMetric(ComponentMetricKeys.GapXs);
        row.Children.Add(text);
        row.Children.Add(chevron);

        var border = new FxBorder
        {
            Child = row,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center,
        };
        return border;
    }

    /// <summary>字段卡内嵌数字框：透明底与边框，仅在激活时显示 stepper 按钮（宽 30），
    /// 占位为“未设置”，文本左对齐，内边距左 8、右 2。</summary>
    private static FxNumericStepper CreateEmbeddedValueStepper() => new()
    {
        Minimum = 0,
        AllowEmptyText = true,
        PlaceholderText = UnsetPlaceholderText,
        ShowSpinButtonsOnlyWhenActive = true,
        CompactSpinButtonWidth = ValueSpinnerColumnWidth,
        InputTextAlignment = TextAlignment.Left,
        CompactInputPadding = new Thickness(8, 0, 2, 0),
        BackgroundBrushKey = "Brush.Transparent",
        BorderBrushKey = "Brush.Transparent",
        RestrictToNumericInput = true,
        Text = string.Empty,
    };

    private void OnUnitLabelPressed(PointerPressedEventArgs e, Control placementTarget, bool isProfitSide)
    {
        // Only a left-button press opens the menu; other buttons are ignored and left unhandled.
        if (!e.GetCurrentPoint(placementTarget).Properties.IsLeftButtonPressed)
        {
            return;
        }

        var labels = isProfitSide ? ProfitUnitLabels : LossUnitLabels;
        // A new menu is built on each press, so its checked item always reflects the current
        // _selectedUnit.
        var menu = new FxContextMenu { Variant = FxContextMenuVariant.Transparent };
        for (var i = 0; i < labels.Length; i++)
        {
            // Each closure captures its own copy of the index; capturing the loop variable would
            // give every item the final value of i.
            var index = i;
            menu.Items.Add(TradeWidgetUiFactory.CreateTradeSelectableMenuItem(
                labels[i],
                index == (int)_selectedUnit,
                () => OnUnitSelected(index),
                FxContextMenuVariant.Transparent));
        }

        TradeWidgetUiFactory.OpenTradeContextMenu(placementTarget, menu);
        e.Handled = true;
    }

    /// <summary>单位切换：按新单位刷新 label、max、decimalPlaces、step，并把内部 tick 值换算成新单位的展示值。</summary>
    private void OnUnitSelected(int index)
    {
        // Choosing the unit that is already selected does nothing, so the displayed values are not
        // rewritten.
        if (index < 0 || index == (int)_selectedUnit)
        {
            return;
        }

        _selectedUnit = (StopOffsetUnit)index;
        // The same index selects both the profit and loss labels, so the two cards always show
        // matching units.
        _profitUnitText.Text = ProfitUnitLabels[index];
        _lossUnitText.Text = LossUnitLabels[index];
        ApplyStepperRangeForUnit(_profitValueInput, _selectedUnit);
        ApplyStepperRangeForUnit(_lossValueInput, _selectedUnit);
        // Runs after the range change so the values are shown in the new unit's decimal places and
        // step, while the stored ticks stay the same.
        RefreshDisplayValues();
    }

    private void UpdateDynamicTrackState()
    {
        var dynamicTracking = IsDynamicTracking;
        // Both the cards and their inputs are disabled; the labels are recolored separately
        // because their colors are set through resource keys.
        _profitCard.IsEnabled = !dynamicTracking;
        _lossCard.IsEnabled = !dynamicTracking;
        _profitValueInput.IsEnabled = !dynamicTracking;
        _lossValueInput.IsEnabled = !dynamicTracking;
        ApplyUnitLabelEnabledVisual(_profitUnitText, _profitChevron, enabled: !dynamicTracking);
        ApplyUnitLabelEnabledVisual(_lossUnitText, _lossChevron, enabled: !dynamicTracking);
    }

    /// <summary>动态追踪：卡2「动态追踪」数字框内数值 &gt; 0 时视为生效（置灰止盈止损偏移区）。</summary>
    private bool IsDynamicTracking => TryReadDynamicTrackValue(out var trackValue) && trackValue > 0;

    /// <summary>数字框值为 0 且文本非空时把输入框清空（去掉 "0" 污点，保留占位符显示）。</summary>
    private static void ClearInputIfZero(FxNumericStepper input)
    {
        // Both conditions are checked so an already empty box is left alone and does not raise
        // another text change.
        if (input.Value == 0 && !string.IsNullOrEmpty(input.Text))
        {
            input.Value = 0;
            input.Text = string.Empty;
        }
    }

    /// <summary>文本被清空时把 tick 值同步归零（避免旧值残留）；文本非空则保留原值等 ValueChanged 同步。</summary>
    private static void ClearTicksIfTextEmpty(FxNumericStepper input, ref int ticks)
    {
        // Non-empty text leaves the value as it is; the ValueChanged handler handles the
        // conversion.
        if (string.IsNullOrEmpty(input.Text))
        {
            ticks = 0;
        }
    }

    /// <summary>读取动态追踪 stepper 的当前数值（先按 Invariant 文本解析，失败时回落当前区域文本解析）。</summary>
    private bool TryReadDynamicTrackValue(out decimal value)
    {
        // Reads the text rather than Value, so an empty box counts as no value even though Value
        // may be 0.
        var text = _trackValueInput.Text.Trim();
        if (text.Length == 0)
        {
            value = default;
            return false;
        }

        // Invariant without group separators is tried first and the current culture is the
        // fallback, so "1.5" keeps its dot meaning even where ',' is the decimal separator.
        return decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
               decimal.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Turns the displayed text into ticks with the current unit; empty or unparsable text counts
    /// as 0 ticks.
    /// </summary>
    private int ReadCurrentTicks(FxNumericStepper input)
    {
        var text = input.Text.Trim();
        if (text.Length == 0)
        {
            return 0;
        }

        // The same two-step parse as TryReadDynamicTrackValue: invariant culture first, then the
        // current culture with group separators.
        if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var displayValue) &&
            !decimal.TryParse(text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out displayValue))
        {
            return 0;
        }

        // Clamped before the cast for the same overflow reason as the ValueChanged handlers.
        return (int)Math.Min(DisplayToTicks(displayValue), int.MaxValue);
    }

    /// <summary>按启用态刷新字段卡内联单位标签颜色（次要文本色 / 禁用文本色）与 chevron 颜色。</summary>
    private static void ApplyUnitLabelEnabledVisual(FxTextBlock label, GalvaRiaIcon chevron, bool enabled)
    {
        // Enabled uses the secondary text and icon colors, disabled uses the disabled ones; the
        // hover fill is changed too, so a disabled chevron does not light up.
        label.SetForegroundKey(enabled ? "Brush.TextSecondary" : "Brush.TextDisable");
        chevron.FillColorKey = enabled ? "Brush.IconSecondary" : "Brush.IconDisable";
        chevron.HoverFillResourceKey = enabled ? "Brush.IconSecondary" : "Brush.IconDisable";
    }

    private void RefreshDisplayValues(bool preserveFocusedInput = true)
    {
        // Raised before any Value or Text write so the change handlers do not feed rounded values
        // back into the tick fields; try/finally clears it even if a write throws.
        _isRefreshingDisplay = true;
        try
        {
            // With preservation on, an input whose text box has focus is skipped so the user's
            // typing is not overwritten.
            if (!preserveFocusedInput || !_profitValueInput.InputTextBox.IsFocused)
            {
                RefreshDisplayValue(_profitValueInput, _profitTicks);
            }

            if (!preserveFocusedInput || !_lossValueInput.InputTextBox.IsFocused)
            {
                RefreshDisplayValue(_lossValueInput, _lossTicks);
            }
        }
        finally
        {
            _isRefreshingDisplay = false;
        }
    }

    /// <summary>按 decimalPlaces 刷新单个输入框的展示值。0 不展示——清空文本而非填 "0"，由占位符承担数据提示；
    /// 换算结果若因极小值舍入为 0（如百分比单位下 9E-05）也按 0 处理，避免满位 "0.0000000000" 污染框内（figma 144:13597）。</summary>
    private void RefreshDisplayValue(FxNumericStepper input, int ticks)
    {
        var displayValue = TicksToDisplay(ticks);
        // The text is formatted with the stepper's decimal places, set earlier by
        // ApplyStepperRangeForUnit.
        var text = input.DecimalPlaces >= 0
            ? displayValue.ToString("F" + input.DecimalPlaces, CultureInfo.InvariantCulture)
            : displayValue.ToString(CultureInfo.InvariantCulture);
        // Also clears when the formatted text rounds to zero: a percent value of 0.00009 at two
        // places formats as "0.00" and parses as 0, so the box is emptied while the stored ticks
        // stay unchanged.
        if (ticks <= 0 || displayValue <= 0 ||
            (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var roundedDisplay) && roundedDisplay == 0))
        {
            input.Value = 0;
            input.Text = string.Empty;
            return;
        }

        // Value and text are set together so the stepper's number and its formatted text agree.
        input.Value = displayValue;
        input.Text = text;
    }

    /// <summary>ticks → 当前单位的展示值。</summary>
    private decimal TicksToDisplay(int ticks)
    {
        var step = (decimal)_priceStep;
        switch (_selectedUnit)
        {
            // 差价
            case StopOffsetUnit.Differential:
                // For example, 3 ticks with a step of 0.25 display as 0.75.
                return (decimal)ticks * step;
            // 点数
            case StopOffsetUnit.Ticks:
                return ticks;
            // 百分比
            case StopOffsetUnit.Percent:
            {
                var margin = ResolveMarginOrZero();
                // Percent of margin for the current lots: 5 ticks, step 0.5, 2 lots and a margin
                // of 100 give 5 × 0.5 × 2 / 100 × 100 = 5; zero or negative margin shows 0.
                return margin > 0 ? (decimal)ticks * step * (decimal)_resolveLots() / margin * 100m : 0m;
            }
            // 金额
            case StopOffsetUnit.Amount:
                // Price distance times lots: 3 ticks, step 0.25 and 2 lots give 1.5.
                return (decimal)ticks * step * (decimal)_resolveLots();
            default:
                return ticks;
        }
    }

    /// <summary>当前单位的展示值 → tick（四舍五入为整数 tick）。</summary>
    private decimal DisplayToTicks(decimal displayValue)
    {
        var step = (decimal)_priceStep;
        decimal ticks;
        switch (_selectedUnit)
        {
            // 差价
            case StopOffsetUnit.Differential:
                // For example, 0.6 with a step of 0.25 is 2.4 ticks, which rounds to 2, so the
                // display snaps to 0.5 on the next refresh.
                ticks = displayValue / step;
                break;
            // 点数
            case StopOffsetUnit.Ticks:
                ticks = displayValue;
                break;
            // 百分比
            case StopOffsetUnit.Percent:
            {
                var margin = ResolveMarginOrZero();
                ticks = 0m;
                if (margin > 0)
                {
                    var lots = _resolveLots();
                    if (lots > 0)
                    {
                        // Inverse of the percent formula: 5 / 100 × 100 / 0.5 / 2 = 5 ticks; a
                        // non-positive margin or lots count gives 0 ticks.
                        ticks = displayValue / 100m * margin / step / (decimal)lots;
                    }
                }

                break;
            }
            // 金额
            case StopOffsetUnit.Amount:
            {
                var lots = _resolveLots();
                // Inverse of the amount formula: 1.5 / 0.25 / 2 = 3 ticks; zero or negative lots
                // give 0.
                ticks = lots > 0 ? displayValue / step / (decimal)lots : 0m;
                break;
            }
            default:
                ticks = displayValue;
                break;
        }

        // Midpoints round away from zero, so 2.5 ticks becomes 3 rather than 2.
        return Math.Round(ticks, MidpointRounding.AwayFromZero);
    }

    private decimal ResolveMarginOrZero()
    {
        try
        {
            // Any exception from the resolver is swallowed, so percent conversions fall back to 0
            // instead of failing.
            return _resolveMargin();
        }
        catch
        {
            return 0m;
        }
    }

    /// <summary>单位切换时把对应输入框的 max/decimalPlaces/step 切到该单位应有的域。Stepper.Minimum 保持 0。</summary>
    private void ApplyStepperRangeForUnit(FxNumericStepper input, StopOffsetUnit unit)
    {
        // Minimum is left at 0; only the decimal places, step and maximum depend on the unit.
        switch (unit)
        {
            // 点数（figma 144:13952）
            case StopOffsetUnit.Ticks:
                // Ticks are whole numbers from 0 to 9999 in steps of 1.
                input.DecimalPlaces = 0;
                input.Step = 1m;
                input.Maximum = 9999m;
                break;
            // 差价（figma 144:13954）
            case StopOffsetUnit.Differential:
                // Price difference follows the contract's precision and steps one price increment
                // at a time, with no practical upper bound.
                input.DecimalPlaces = _decimalPlaces;
                input.Step = (decimal)_priceStep;
                input.Maximum = decimal.MaxValue;
                break;
            // 百分比
            case StopOffsetUnit.Percent:
                // Percent allows 0 to 100 with two decimals in steps of 0.01.
                input.DecimalPlaces = 2;
                input.Step = 0.01m;
                input.Maximum = 100m;
                break;
            // 金额（2 位小数，figma 144:14027）
            case StopOffsetUnit.Amount:
                input.DecimalPlaces = 2;
                // Amount shows two decimals but steps by the price step, not by step times lots.
                input.Step = (decimal)_priceStep;
                input.Maximum = decimal.MaxValue;
                break;
        }
    }

    /// <summary>附带止损有效期下拉的选项文案，顺序与 <see cref="ConditionValidPeriods"/> 的展示顺序一致。</summary>
    private static string[] BuildValidPeriodLabels()
    {
        // One label per entry of DisplayOrder, in that order, so a combo index corresponds to a
        // DisplayOrder position.
        var labels = new string[ConditionValidPeriods.DisplayOrder.Count];
        for (var i = 0; i < labels.Length; i++)
        {
            labels[i] = ConditionValidPeriods.GetDisplayName(ConditionValidPeriods.DisplayOrder[i]);
        }

        return labels;
    }
}
