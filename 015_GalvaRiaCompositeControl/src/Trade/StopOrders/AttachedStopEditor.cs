/*
 * Lets the user choose one of four attached stop modes and edit its values, then reads or writes
 * them as an AttachedStopDraft. The mode combo's SelectedIndex maps into Options, and UpdatePanels
 * shows only the input panel for the chosen mode. Values are read from the inputs' current text
 * rather than their committed Value, so GetDraft, Validate and the footnotes all see what is
 * typed. Every value change refreshes the footnotes and then raises DraftChanged. Hosts call
 * UpdatePricePrecision and UpdateEstimateContext when the quote changes, so that steps and
 * estimates follow the instrument.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.Trade;
using GalvaRia.Model.Models;
using GalvaRia.UI;
using System.Globalization;

namespace GalvaRia.CompositeControl.Trade.StopOrders;

/// <summary>
/// 附件止损编辑器：编辑止损止盈策略，读写 GalvaRia.Interface.Trade.AttachedStopDraft。
/// 确认/取消由宿主自行负责。
/// </summary>
public sealed class AttachedStopEditor : UserControl
{
    /// <summary>档位输入框的固定宽度。</summary>
    private const double TickInputWidth = 96;

    /// <summary>
    /// Price and track inputs reuse the tick width, so the columns of every mode line up.
    /// </summary>
    private const double PriceInputWidth = TickInputWidth;
    private const double TrackInputWidth = TickInputWidth;

    /// <summary>档位输入最多 8 位；整数档位以 0~9999 为日常范围。</summary>
    private const int MaxTickInputDigits = 8;

    /// <summary>模式选择器固定宽度。</summary>
    private const double ModeSelectorWidth = 120;

    /// <summary>空态占位统一为「未设置」。</summary>
    private const string UnsetPlaceholder = "未设置";

    /// <summary>模式下拉选项：(编辑器内部模式, 显示文案)</summary>
    private static readonly (StopOrderType Type, string Display)[] Options =
    [
        (StopOrderType.None, "不添加"),
        (StopOrderType.LimitStopOrder, "价差止损"),
        (StopOrderType.PriceStopOrder, "定价止损"),
        (StopOrderType.DynamicTrack, "动态追踪")
    ];

    /// <summary>
    /// SelectedIndex is read as an index into Options, so the order of Options fixes which mode
    /// each item means.
    /// </summary>
    private readonly FxComboBox _modeCombo;

    private readonly FxNumericStepper _lossTicksInput;

    private readonly FxNumericStepper _profitTicksInput;

    private readonly FxNumericStepper _lossPriceInput;

    private readonly FxNumericStepper _profitPriceInput;

    private readonly FxNumericStepper _trackInput;

    /// <summary>止损档位下方的估算脚注（档位 × 步距 → 价差 / 预期金额）</summary>
    private readonly FxStackPanel _lossFootnote;

    /// <summary>止盈档位下方的估算脚注</summary>
    private readonly FxStackPanel _profitFootnote;

    /// <summary>
    /// UpdatePanels makes at most one of these visible, and hides all three when the mode is None.
    /// </summary>
    private readonly StackPanel _limitPanel;
    private readonly StackPanel _pricePanel;
    private readonly StackPanel _trackPanel;
    private readonly bool _inlineModeSelector;

    /// <summary>
    /// Kept above 0 and used in two places: as the step of the price inputs and as the multiplier
    /// that turns ticks into a spread in the footnotes.
    /// </summary>
    private double _priceStep = 1;
    private int _decimalPlaces = 2;

    /// <summary>价差金额估算所需上下文：参考价（当前报价），由 <see cref="UpdateEstimateContext"/> 下发。</summary>
    private double _estimateReferencePrice;

    /// <summary>与 <see cref="_estimateReferencePrice"/> 同组：每手合约乘数。</summary>
    private double _estimateContractLots;

    /// <summary>与 <see cref="_estimateReferencePrice"/> 同组：委托手数。</summary>
    private int _estimateVolume;

    /// <param name="inlineModeSelector">
    /// 是否在编辑体内嵌「止盈止损」模式选择器（默认 true）；
    /// 置为 false 时模式选择器改由宿主渲染，编辑体只放各模式参数区。
    /// </param>
    public AttachedStopEditor(double priceStep = 1, int decimalPlaces = 2, bool inlineModeSelector = true)
    {
        // 模式选择器使用共享下拉壳。
        _modeCombo = TradeFormLayout.FormCombo([]);
        // Footnote panels are created first because UpdateEstimateFootnotes writes into them
        // whenever an input or the combo changes.
        _lossFootnote = CreateEstimateFootnotePanel();
        _profitFootnote = CreateEstimateFootnotePanel();
        // A non-positive step falls back to 1, for example priceStep 0 gives a step of 1, and
        // negative decimal places become 0.
        _priceStep = priceStep > 0 ? priceStep : 1;
        _decimalPlaces = Math.Max(0, decimalPlaces);
        _inlineModeSelector = inlineModeSelector;

        _modeCombo.Variant = FxComboBoxVariant.SecondaryMedium;
        _modeCombo.Size = GalvaRiaControlSize.Medium;
        _modeCombo.Width = ModeSelectorWidth;
        _modeCombo.MinWidth = ModeSelectorWidth;
        _modeCombo.HorizontalContentAlignment = HorizontalAlignment.Right;
        _modeCombo.ExpandSelectionContentIntoGlyphColumn = false;
        _modeCombo.SetDropDownBackgroundKey("Brush.SurfaceTertiary");
        _modeCombo.SetDropDownBorderBrushKey("Brush.Border04");
        _modeCombo.SetDropDownBorderThicknessMetric(ComponentMetricKeys.BorderXs);
        ConfigureModeSelectorBackgroundTokens();

        // The price and track inputs copy _priceStep and _decimalPlaces at creation, so those
        // fields must already be set here.
        _lossTicksInput = CreateTickInput(UnsetPlaceholder);
        _profitTicksInput = CreateTickInput(UnsetPlaceholder);
        _lossPriceInput = CreatePriceInput(UnsetPlaceholder, PriceInputWidth);
        _profitPriceInput = CreatePriceInput(UnsetPlaceholder, PriceInputWidth);
        _trackInput = CreatePriceInput(UnsetPlaceholder, TrackInputWidth);

        _limitPanel = new StackPanel { Orientation = Orientation.Vertical, IsVisible = false };
        _pricePanel = new StackPanel { Orientation = Orientation.Vertical, IsVisible = false };
        _trackPanel = new StackPanel { Orientation = Orientation.Vertical, IsVisible = false };

        // BuildContent must run after all inputs and footnotes exist, because setting the combo's
        // default index can raise SelectionChanged, which reads them.
        Content = BuildContent();
        UpdatePanels();
    }

    /// <summary>模式选择器控件（供宿主在 <c>inlineModeSelector</c>=false 时自行渲染）。</summary>
    public Control ModeSelector
    {
        // This returns the same combo instance that BuildContent places inline when
        // inlineModeSelector is true, and an Avalonia control can have only one parent.
        get { return _modeCombo; }
    }

    /// <summary>草稿内容变化时触发。</summary>
    public event EventHandler? DraftChanged;

    /// <summary>
    /// Points the combo's hover and active backgrounds at the brand button surface brush.
    /// </summary>
    private void ConfigureModeSelectorBackgroundTokens()
    {
        _modeCombo
            .OverrideBrushToken("avalonia.datetime.comboBox.text.large", "hoverBackground", "Brush.SurfaceButtonBrand10")
            .OverrideBrushToken("avalonia.datetime.comboBox.text.large", "activeBackground", "Brush.SurfaceButtonBrand10");
    }

    /// <summary>当前是否已设置止盈止损模式。</summary>
    public bool HasStrategy => SelectedType != StopOrderType.None;

    /// <summary>
    /// An index outside Options, such as -1 when nothing is selected, is read as None.
    /// </summary>
    private StopOrderType SelectedType
    {
        get
        {
            return _modeCombo.SelectedIndex < 0 || _modeCombo.SelectedIndex >= Options.Length
                ? StopOrderType.None
                : Options[_modeCombo.SelectedIndex].Type;
        }
    }

    /// <summary>标的报价变化时同步价格步长与精度。</summary>
    public void UpdatePricePrecision(double priceStep, int decimalPlaces)
    {
        _priceStep = priceStep > 0 ? priceStep : 1;
        _decimalPlaces = Math.Max(0, decimalPlaces);

        // Only the price and track inputs follow the instrument's step, while the tick inputs keep
        // an integer step of 1.
        foreach (var input in new[] { _lossPriceInput, _profitPriceInput, _trackInput })
        {
            input.Step = (decimal)_priceStep;
            input.DecimalPlaces = _decimalPlaces;
        }

        // The footnote spread is ticks × _priceStep, so it must be rebuilt when the step changes.
        UpdateEstimateFootnotes();
    }

    /// <summary>标的报价变化时下发价差估算上下文：参考价（当前报价）+ 每手合约乘数 + 手数。</summary>
    public void UpdateEstimateContext(double referencePrice, double contractLots, int volume)
    {
        // A NaN, infinite or non-positive price is stored as 0, which hides the percentage
        // segment. A multiplier or volume of 0 hides the expected-amount segment.
        _estimateReferencePrice = referencePrice > 0 && !double.IsNaN(referencePrice) && !double.IsInfinity(referencePrice)
            ? referencePrice
            : 0;

        _estimateContractLots = contractLots > 0
            ? contractLots
            : 0;

        _estimateVolume = Math.Max(0, volume);
        UpdateEstimateFootnotes();
    }

    /// <summary>读取当前编辑器为下单可提交的共享草稿。</summary>
    public AttachedStopDraft GetDraft()
    {
        // Every field is filled whatever the mode. Empty text reads as 0, and the tick values are
        // truncated to int after clamping, so "12.7" becomes 12 and "123456" becomes 9999.
        return new AttachedStopDraft
        {
            StopOrderType = SelectedType,
            LossTicks = (int)ReadEditingValue(_lossTicksInput),
            ProfitTicks = (int)ReadEditingValue(_profitTicksInput),
            LossTriggerPrice = (double)ReadEditingValue(_lossPriceInput),
            ProfitTriggerPrice = (double)ReadEditingValue(_profitPriceInput),
            DynamicTrackUnit = (double)ReadEditingValue(_trackInput)
        };
    }

    /// <summary>用共享草稿回显编辑器；草稿为空、为「不添加」或模式未识别时保持当前状态。</summary>
    public void SetDraft(AttachedStopDraft? draft)
    {
        // A null or None draft leaves the editor unchanged; ResetToNone is the way to clear it.
        if (draft is null || draft.StopOrderType == StopOrderType.None)
        {
            return;
        }

        var optionIndex = Array.FindIndex(Options, option => option.Type == draft.StopOrderType);
        if (optionIndex < 0)
        {
            return;
        }

        // Changing the index can raise SelectionChanged, and with it DraftChanged, before the
        // values below are written.
        _modeCombo.SelectedIndex = optionIndex;
        // Values of 0 or less clear the input, so it shows the placeholder instead of 0.
        SetOptionalValue(_lossTicksInput, draft.LossTicks);
        SetOptionalValue(_profitTicksInput, draft.ProfitTicks);
        SetOptionalValue(_lossPriceInput, (decimal)draft.LossTriggerPrice);
        SetOptionalValue(_profitPriceInput, (decimal)draft.ProfitTriggerPrice);
        SetOptionalValue(_trackInput, (decimal)draft.DynamicTrackUnit);
        // These are called directly because SelectionChanged does not fire when the draft's mode
        // is already selected.
        UpdatePanels();
        UpdateEstimateFootnotes();
    }

    /// <summary>重置为「不添加」空态并清空各输入。</summary>
    public void ResetToNone()
    {
        // Index 0 is the None option in Options.
        _modeCombo.SelectedIndex = 0;
        ClearInput(_lossTicksInput);
        ClearInput(_profitTicksInput);
        ClearInput(_lossPriceInput);
        ClearInput(_profitPriceInput);
        ClearInput(_trackInput);
        UpdatePanels();
        UpdateEstimateFootnotes();
    }

    /// <summary>校验当前编辑器草稿，返回错误文案；无错误返回 null。</summary>
    public string? Validate()
    {
        // Only the active mode's fields are checked. For example, LimitStopOrder with 0 loss ticks
        // and 5 profit ticks passes.
        var draft = GetDraft();
        switch (draft.StopOrderType)
        {
            case StopOrderType.None:
                return null;
            case StopOrderType.LimitStopOrder:
                return draft.LossTicks > 0 || draft.ProfitTicks > 0 ? null : "请至少填写止损或止盈档位";
            case StopOrderType.PriceStopOrder:
                return draft.LossTriggerPrice > 0 || draft.ProfitTriggerPrice > 0 ? null : "请至少填写一个触发价";
            case StopOrderType.DynamicTrack:
                return draft.DynamicTrackUnit > 0 ? null : "动态追踪回撤价差必须大于0！";
            default:
                return null;
        }
    }

    private Control BuildContent()
    {
        // The handler is attached before the items are added, so the default selection below
        // already refreshes the panels.
        _modeCombo.SelectionChanged += (_, _) =>
        {
            UpdatePanels();
            RaiseDraftChanged();
        };

        foreach (var option in Options)
        {
            _modeCombo.Items.Add(option.Display);
        }

        _modeCombo.SelectedIndex = 0; // 默认「不添加」

        _limitPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        // Only the tick pair gets footnotes; the trigger-price pair passes null for both.
        _limitPanel.Children.Add(BuildTwoColumnPair("止损价差", _lossTicksInput, _lossFootnote, "止盈价差", _profitTicksInput, _profitFootnote));

        _pricePanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        _pricePanel.Children.Add(BuildTwoColumnPair("止损触发价", _lossPriceInput, null, "止盈触发价", _profitPriceInput, null));

        _trackPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        _trackPanel.Children.Add(TradeFormLayout.FieldRow("回撤价差", _trackInput));

        var panel = new StackPanel { Orientation = Orientation.Vertical };
        panel.SetSpacingMetric(ComponentMetricKeys.GapSm);

        // When this is false the combo is left out here, and the host shows it through
        // ModeSelector.
        if (_inlineModeSelector)
        {
            panel.Children.Add(TradeFormLayout.FieldRow("止盈止损", _modeCombo));
        }

        panel.Children.Add(_limitPanel);
        panel.Children.Add(_pricePanel);
        panel.Children.Add(_trackPanel);
        return panel;
    }

    private void UpdatePanels()
    {
        var type = SelectedType;
        _limitPanel.IsVisible = type == StopOrderType.LimitStopOrder;
        _pricePanel.IsVisible = type == StopOrderType.PriceStopOrder;
        _trackPanel.IsVisible = type == StopOrderType.DynamicTrack;
    }

    /// <summary>档位输入：整数 0~9999，▲▼步进 1；空态仅保留「未设置」占位，不显示 0 文本；失焦时 0 视为未设置。</summary>
    private FxNumericStepper CreateTickInput(string placeholder)
    {
        var input = TradeFormLayout.FormStepper(TickInputWidth, placeholder, MaxTickInputDigits);
        input.Minimum = 0m;
        // Up to 8 digits can be typed, but ReadEditingValue clamps the result to this range, so
        // 123456 reads as 9999.
        input.Maximum = 9_999m;
        input.Step = 1m;
        input.DecimalPlaces = 0;
        // Cleared before the handlers are attached, so the initial clear raises no DraftChanged.
        ClearInput(input);

        input.ValueChanged += (_, _) => RaiseDraftChanged();
        // The footnotes read the text, so they are refreshed on every keystroke. DraftChanged
        // waits for ValueChanged.
        input.TextChanged += (_, _) => UpdateEstimateFootnotes();

        AttachUnsetOnZero(input);
        return input;
    }

    /// <summary>价格/回撤价差输入：按价格步长 ▲▼ 步进，仅允许 ≥0 的数值；空态同样只显示「未设置」占位。</summary>
    private FxNumericStepper CreatePriceInput(string placeholder, double width)
    {
        var input = TradeFormLayout.FormStepper(width, placeholder, MaxTickInputDigits);
        input.Minimum = 0m;
        // The only upper limit on what can be typed is the digit count passed to FormStepper.
        input.Maximum = decimal.MaxValue;
        input.Step = (decimal)_priceStep;
        input.DecimalPlaces = _decimalPlaces;
        ClearInput(input);

        input.ValueChanged += (_, _) => RaiseDraftChanged();
        AttachUnsetOnZero(input);
        return input;
    }

    /// <summary>输入框失焦后不留下 0 数值（视作未设置），仍显示「未设置」占位。</summary>
    private static void AttachUnsetOnZero(FxNumericStepper input)
    {
        input.LostFocus += (_, _) =>
        {
            // Only non-empty text is cleared. Typing "0" and then leaving the field goes back to
            // the placeholder, and an already empty input is left as it is.
            if (input.Value == 0m && !string.IsNullOrEmpty(input.Text))
            {
                ClearInput(input);
            }
        };
    }

    private static void ClearInput(FxNumericStepper input)
    {
        // Value 0 with empty text is the unset state: ReadEditingValue reads it as 0 and
        // AttachUnsetOnZero skips it.
        input.Value = 0m;
        input.Text = string.Empty;
    }

    private static void SetOptionalValue(FxNumericStepper input, decimal value)
    {
        if (value <= 0m)
        {
            ClearInput(input);
            return;
        }

        input.Value = value;
    }

    /// <summary>
    /// 二列子面板：左右两列各为「标签 + 输入框」行，下方可选附脚注。
    /// </summary>
    private static Control BuildTwoColumnPair(
        string leftLabel,
        Control leftInput,
        Control? leftFootnote,
        string rightLabel,
        Control rightInput,
        Control? rightFootnote)
    {
        // Two equal star columns give the loss and profit sides the same width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,*")
        };

        var left = BuildStrategyColumn(leftLabel, leftInput, leftFootnote);
        var right = BuildStrategyColumn(rightLabel, rightInput, rightFootnote);

        Grid.SetColumn(left, 0);
        Grid.SetColumn(right, 1);

        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    private static Control BuildStrategyColumn(string label, Control input, Control? footnote)
    {
        var column = new StackPanel { Orientation = Orientation.Vertical };
        column.SetSpacingMetric(ComponentMetricKeys.GapXs);
        column.Children.Add(TradeFormLayout.FieldRow(label, input));

        if (footnote is not null)
        {
            column.Children.Add(footnote);
        }

        return column;
    }

    private void RaiseDraftChanged()
    {
        // The footnotes are refreshed before listeners are notified, so they already match the new
        // values.
        UpdateEstimateFootnotes();
        DraftChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>按两档位刷新估算脚注：档位 × 价格步长 → 价差绝对值 / 预期金额。</summary>
    private void UpdateEstimateFootnotes()
    {
        UpdateEstimateFootnote(_lossFootnote, ReadEditingValue(_lossTicksInput), isLoss: true);
        UpdateEstimateFootnote(_profitFootnote, ReadEditingValue(_profitTicksInput), isLoss: false);
    }

    /// <summary>按编辑中文本读取数值（无法解析时为 0），并限制在输入框的最小/最大值之间。</summary>
    private static decimal ReadEditingValue(FxNumericStepper input)
    {
        // The current culture is tried first, without group separators, and then the invariant
        // culture with them. For example, "1,234" fails in a culture whose group separator is a
        // comma and then parses invariantly as 1234.
        var rawText = input.Text.Trim();
        if (!decimal.TryParse(rawText,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
                    | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                CultureInfo.CurrentCulture, out var value)
            && !decimal.TryParse(rawText,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign
                    | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture, out value))
        {
            return 0m;
        }

        // Min and max are ordered before Math.Clamp, so a reversed range does not throw. A
        // negative entry such as "-3" reads as 0.
        var min = Math.Min(input.Minimum, input.Maximum);
        var max = Math.Max(input.Minimum, input.Maximum);
        return Math.Clamp(value, min, max);
    }

    /// <summary>刷新单侧脚注：价差；有合约乘数与手数时加预期金额；有参考价时加预期比例。</summary>
    private void UpdateEstimateFootnote(FxStackPanel footnote, decimal ticks, bool isLoss)
    {
        // Worked example: 5 ticks × step 0.2 = 1 gives "价差 1". With a multiplier of 10 and volume
        // 2 the expected amount is 20, shown as "-20" for a loss. With a reference price of 100
        // the ratio is 1 / 100 × 100 = 1, shown as "-1%".
        var amount = Math.Max(0d, (double)ticks * _priceStep);
        // Segments are rebuilt on every refresh, so a zero amount leaves the footnote empty.
        footnote.Children.Clear();

        if (amount <= 0d)
        {
            return;
        }

        var sign = isLoss ? "-" : "+";
        AddEstimateFootnoteSegment(footnote, "价差", "Brush.TextTertiary");
        // Shows at most four decimals, formatted with the invariant culture.
        AddEstimateFootnoteSegment(footnote, amount.ToString("0.####", CultureInfo.InvariantCulture), "Brush.TextPrimary");

        if (_estimateContractLots > 0 && _estimateVolume > 0)
        {
            var expectedAmount = amount * _estimateContractLots * _estimateVolume;
            AddEstimateFootnoteSegment(footnote, "预期", "Brush.TextTertiary");
            // The expected amount is rounded to whole units. Its colour and sign follow the loss
            // or profit side.
            AddEstimateFootnoteSegment(footnote, $"{sign}{expectedAmount.ToString("0", CultureInfo.InvariantCulture)}", isLoss ? "Brush.DataFall" : "Brush.DataRise");
        }

        if (_estimateReferencePrice > 0)
        {
            var expectedRatio = amount / _estimateReferencePrice * 100d;
            AddEstimateFootnoteSegment(footnote, $"{sign}{expectedRatio.ToString("0.##", CultureInfo.InvariantCulture)}%", isLoss ? "Brush.DataFall" : "Brush.DataRise");
        }
    }

    private static FxStackPanel CreateEstimateFootnotePanel()
    {
        var footnote = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            // 左边距 110 对齐标签列宽，脚注才能与上方档位输入框水平对齐。
            Margin = new Thickness(110, 0, 0, 0)
        };
        footnote.SetSpacingMetric(ComponentMetricKeys.GapXs);
        return footnote;
    }

    private static void AddEstimateFootnoteSegment(FxStackPanel footnote, string text, string brushKey)
    {
        // 覆写外边距为 0：段间距由父容器 GapXs 统一控制。
        var segment = TradeFormLayout.FieldFootnote();
        segment.Margin = default;
        segment.Text = text;
        segment.SetForegroundKey(brushKey);
        footnote.Children.Add(segment);
    }
}
