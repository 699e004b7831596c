/*
 * Builds a quantity entry card for an order dialog: a label, a digits-only text box and an up/down
 * stepper, plus a non-activating popup with a row of quantity presets and a row of fund-percentage
 * presets. The text box, stepper clicks, mouse wheel, Up/Down keys and preset taps all clamp the
 * value to the optional Min/Max. They write it back to the box under a suppression flag so the
 * text handler does not run again, and they raise ValueChanged. A tunnelling pointer handler on
 * the owning top level moves focus to an invisible focus sink when the user presses outside the
 * card. The lost-focus handler then runs later at background priority, decides whether the popup
 * closes and commits the typed number. The _suppressPopupOnNextFocus and _isStepperPressed flags
 * keep focus changes caused by the stepper and presets from reopening the popup.
 */
using System.Linq;
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;
using GalvaRia.Model;

namespace GalvaRia.CompositeControl.TradeControl;

/// <summary>
/// 下单弹窗专用 UI 数量输入框：中央手写数量输入，右侧步进器，
/// 步进/滑轮/上下键/预设手数均直接改值，不经任何二次弹窗。
/// </summary>
public class QtyInputField : UserControl
{
    private const double FieldLabelWidth = 64;
    private const double PresetPopupMinWidth = 324;
    private const double StepperButtonWidth = 30;
    private const double StepperButtonHeight = 15;
    private const double StepperIconSize = 12;
    /// <summary>
    /// A negative right margin moves the stepper 4 units past the card's right padding, toward the
    /// card edge.
    /// </summary>
    private const double StepperRightOffset = -4;
    private const double PresetHorizontalItemGap = 16;
    private const double PresetDividerHeight = 16;

    /// <summary>
    /// The last committed quantity. It only changes through Clamp, so it stays within Min/Max as
    /// they were when it was set.
    /// </summary>
    private int _value;
    private int _step = 1;
    private int? _min;
    private int? _max;
    /// <summary>
    /// Set while this code writes _box.Text itself, so OnBoxTextChanged ignores those writes
    /// instead of parsing them again and raising ValueChanged twice.
    /// </summary>
    private bool _suppressChange;
    private bool _enablePresetPopup = true;
    private bool _enableFundPercentPresets = true;
    /// <summary>
    /// One-shot flag: the next GotFocus on the box skips opening the popup and clears the flag.
    /// After a preset tap it stays set until the box next gains focus.
    /// </summary>
    private bool _suppressPopupOnNextFocus;
    /// <summary>
    /// True from SpinPressed until the deferred SpinReleased work runs. While it is true, the wheel
    /// steps, card taps are swallowed and a lost focus keeps the focused look.
    /// </summary>
    private bool _isStepperPressed;
    private Border _card = null!;
    private TextBox _box = null!;
    /// <summary>
    /// Zero-size focusable element. Focusing it takes focus off the box, which ends editing without
    /// focusing another visible control.
    /// </summary>
    private Avalonia.Controls.Control _focusSink = null!;
    private NonActivatingPopupHost _presetPopup = null!;
    private Border _popupContent = null!;
    private TradeSpinButtonPair? _spinPanel;
    private readonly List<TextBlock> _quantityPresetLabels = new();
    private readonly List<TextBlock> _percentPresetLabels = new();
    private readonly List<Border> _percentPresetCards = new();
    /// <summary>
    /// Kept so the tunnelling handler is removed from the same top level it was added to, even if
    /// the tree changes.
    /// </summary>
    private TopLevel? _ownerTopLevel;

    public QtyInputField(string label = "手数")
    {
        ThemeMetricAutoBinder.EnableFor(this);
        SuppressTextBoxStyles();
        Content = BuildRoot(label);
        // AttachOwnerPointerDismissHandler first removes any earlier registration, so repeated
        // attach cycles leave only one handler.
        AttachedToVisualTree += (_, _) => AttachOwnerPointerDismissHandler();
        DetachedFromVisualTree += (_, _) =>
        {
            DetachOwnerPointerDismissHandler();
            _presetPopup?.Dispose();
        };
    }

    /// <summary>数量预设手数；未提供时使用 1/2/3/5。</summary>
    public Func<int[]>? QuantityPresetValuesProvider { get; set; }

    /// <summary>资金百分比预设值；未提供时使用 30/50/80/100。</summary>
    public Func<int[]>? FundPercentPresetValuesProvider { get; set; }

    /// <summary>点击资金百分比时使用的数量解析器；传入值为 30/50/80/100，返回最终手数。</summary>
    public Func<int, int>? PercentPresetValueResolver { get; set; }

    public int Value
    {
        get => _value;
        // Setting Value clamps it and shows it without raising ValueChanged, because SetBoxText
        // suppresses the text handler. For example, with Max = 100, setting 250 stores and shows
        // 100.
        set { _value = Clamp(value); SetBoxText(_value); }
    }

    /// <summary>
    /// Zero or negative steps become 1, so a step moves the value by at least one unless clamping
    /// stops it.
    /// </summary>
    public int Step { get => _step; set => _step = value <= 0 ? 1 : value; }

    /// <summary>
    /// Changing Min or Max does not clamp the current value again; the new bounds apply on the next
    /// change.
    /// </summary>
    public int? Min { get => _min; set => _min = value; }

    public int? Max { get => _max; set => _max = value; }

    public bool EnablePresetPopup
    {
        get => _enablePresetPopup;
        set
        {
            _enablePresetPopup = value;
            // Disabling closes an open popup. Enabling opens nothing; the popup waits for the next
            // focus or tap.
            if (!_enablePresetPopup && _presetPopup != null)
                _presetPopup.IsOpen = false;
        }
    }

    public bool EnableFundPercentPresets
    {
        get => _enableFundPercentPresets;
        set
        {
            _enableFundPercentPresets = value;
            RefreshFundPercentPresetState();
        }
    }

    public event Action<int>? ValueChanged;

    /// <summary>
    /// Closes the popup and arms the one-shot flag, so the next time the box gains focus the popup
    /// stays closed.
    /// </summary>
    public void DismissPopupAndSuppressNextFocus()
    {
        _suppressPopupOnNextFocus = true;
        if (_presetPopup != null)
            _presetPopup.IsOpen = false;
    }

    private void AttachOwnerPointerDismissHandler()
    {
        DetachOwnerPointerDismissHandler();
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) return;
        _ownerTopLevel = topLevel;
        // The handler tunnels from the top level with handledEventsToo false, so it sees pointer
        // presses anywhere in the window before their target handles them.
        topLevel.AddHandler(InputElement.PointerPressedEvent, OnOwnerPointerPressed, RoutingStrategies.Tunnel, false);
    }

    private void DetachOwnerPointerDismissHandler()
    {
        if (_ownerTopLevel == null) return;
        _ownerTopLevel.RemoveHandler(InputElement.PointerPressedEvent, OnOwnerPointerPressed);
        _ownerTopLevel = null;
    }

    private void OnOwnerPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Ignores presses while the field is inactive (box unfocused and stepper not held) and
        // presses whose source is inside the card.
        if ((!(_box?.IsFocused ?? false) && !_isStepperPressed) || IsVisualInside(e.Source, _card))
            return;
        // The check runs at background priority so the press's own focus changes happen first. The
        // sink takes focus only if the box still has it and the pointer is over neither the card
        // nor the stepper. This makes the box lose focus and runs UpdateLostFocusState.
        Dispatcher.UIThread.Post(() =>
        {
            if ((_box?.IsFocused ?? false)
                && !(_card?.IsPointerOver ?? false)
                && !(_spinPanel?.IsPointerOver ?? false))
                _focusSink?.Focus();
        }, DispatcherPriority.Background);
    }

    private static bool IsVisualInside(object? source, Avalonia.Controls.Control? target)
    {
        // Walks up the visual parents from the event source and returns true when target is the
        // source or one of its ancestors. Non-visual sources and a null target give false.
        if (source is not Visual visual || target == null) return false;
        for (var current = visual; current != null; current = current.GetVisualParent())
        {
            if (ReferenceEquals(current, target)) return true;
        }
        return false;
    }

    // ---------- 结构 ----------

    Grid BuildRoot(string label)
    {
        _card = BuildCard(label);
        // The popup must be built after the card because it uses _card as its placement target.
        _presetPopup = BuildPresetPopup();
        // On close, stepper visibility is checked again later. The border goes back to the normal
        // brush unless the box still has focus.
        _presetPopup.Closed += (_, _) =>
        {
            RefreshSpinPanelVisibility();
            if (!(_box?.IsFocused ?? false))
                _card.BorderBrush = Themes.Brushes["BorderBrush"];
        };
        _focusSink = BuildFocusSink();

        // The sink shares the cell with the card; with zero size it takes no visible space.
        var grid = new FxGrid();
        grid.Children.Add(_focusSink);
        grid.Children.Add(_card);
        return grid;
    }

    private static Avalonia.Controls.Control BuildFocusSink()
    {
        // Hit testing is off, so pointer presses pass through the sink.
        return new Border
        {
            Width = 0,
            Height = 0,
            Opacity = 0,
            IsHitTestVisible = false,
            Focusable = true
        };
    }

    Border BuildCard(string label)
    {
        _card = new FxBorder { Height = 36 };
        _card.SetControl(BuildAutomationName(label, "数量输入框"), "输入下单手数，支持预设手数和步进调整",
            AutomationControlType.Edit);
        _card.WithBackgroundKey("Brush.SurfaceQuinary");
        FxComponentThemeBinder.PreserveComponentProperty(_card, Border.BorderBrushProperty);
        _card.BindThemeTokens(() => _card.BorderBrush = Themes.Brushes["BorderBrush"]);
        _card.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        _card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        _card.Padding = new Thickness(8, 0);

        // Columns: label (fixed 64), a gap sized by the MarginLg metric, the text box filling the
        // rest, and the stepper sized to its content.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(FieldLabelWidth)));
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginLg))));
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MinWidth = 0 });
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // The gap width was evaluated once above, so it is recomputed here when the MarginLg
        // metric changes.
        row.BindThemeTokens(() => row.ColumnDefinitions[1].Width =
                new GridLength(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginLg)),
            ComponentMetricKeys.MarginLg);

        // An empty label hides the text, but its fixed 64-wide column remains.
        var labelText = new FxTextBlock
        {
            Text = label,
            IsVisible = !string.IsNullOrEmpty(label),
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center
        }.WithForegroundKey("TextSecondaryBrush").WithFontSizeKey(FontKeys.Smaller);
        Grid.SetColumn(labelText, 0);

        _box = new FxTextBox
        {
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            MinWidth = 0,
            FontWeight = FontWeight.Normal,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            VerticalContentAlignment = VerticalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Padding = new Thickness(0),
            Text = "0",
            TextAlignment = Avalonia.Media.TextAlignment.Left
        };
        _box.SetForegroundKey("Brush.TextPrimary");

        _box.SetFontSizeKey(FontKeys.Smaller);
        _box.Bind(TextBox.CaretBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("PrimaryBrush"));
        _box.SetControl(BuildAutomationName(label, "数量输入"), "输入下单手数", AutomationControlType.Edit);
        // Input method entry is off for the box. OnBoxTextChanged also drops every non-digit
        // character.
        InputMethod.SetIsInputMethodEnabled(_box, false);
        // Focus highlights the border and shows the stepper. The popup then opens unless presets
        // are disabled or the one-shot flag is set; the flag is consumed here.
        _box.GotFocus += (_, _) =>
        {
            _card.BorderBrush = Themes.Brushes["PrimaryBrush"];
            SetSpinPanelVisible(true);
            if (!_enablePresetPopup) return;
            if (_suppressPopupOnNextFocus)
            {
                _suppressPopupOnNextFocus = false;
                return;
            }
            OpenPresetPopup();
        };
        // Deferred to background priority so focus and pointer-over state from the press that
        // caused it (stepper, popup, card) have settled before UpdateLostFocusState reads them.
        _box.LostFocus += (_, _) => Dispatcher.UIThread.InvokeAsync(UpdateLostFocusState, DispatcherPriority.Background);
        _box.TextChanged += OnBoxTextChanged;
        _box.KeyDown += OnBoxKeyDown;
        Grid.SetColumn(_box, 2);

        _card.PointerWheelChanged += (_, e) =>
        {
            // The wheel only steps while the box is focused or the stepper is in use. Otherwise
            // the event stays unhandled so an outer scroll viewer still scrolls. A zero Y delta
            // does not step.
            if (!(_box?.IsFocused ?? false) && !(_spinPanel?.IsPointerOver ?? false) && !_isStepperPressed)
                return;
            if (e.Delta.Y > 0) StepUp(); else if (e.Delta.Y < 0) StepDown();
            e.Handled = true;
        };
        _card.PointerEntered += (_, _) => { _card.Background = Themes.Brushes["Brush.SurfaceHover"]; SetSpinPanelVisible(true); };
        // The stepper check is posted rather than done now, so pointer-over state of the stepper
        // and the popup's open state are current when it runs.
        _card.PointerExited += (_, _) =>
        {
            _card.Background = Themes.Brushes["Brush.SurfaceQuinary"];
            RefreshSpinPanelVisibility();
        };
        _card.Tapped += (_, e) =>
        {
            // Taps on the stepper or while it is held are swallowed, so they neither open the
            // popup nor move focus.
            if ((_spinPanel?.IsPointerOver ?? false)
                || _isStepperPressed)
            {
                e.Handled = true;
                return;
            }
            // Opening here also covers a box that already has focus, for example after Escape
            // closed the popup, because GotFocus would not fire again.
            if (_enablePresetPopup) OpenPresetPopup();
            Dispatcher.UIThread.Post(() => _box.Focus(), DispatcherPriority.Input);
            e.Handled = true;
        };
        _spinPanel = BuildSpinPanel();
        // The stepper starts hidden but keeps its layout slot, since hiding uses opacity and hit
        // testing.
        SetSpinPanelVisible(false);
        Grid.SetColumn(_spinPanel, 3);

        row.Children.Add(labelText);
        row.Children.Add(_box);
        row.Children.Add(_spinPanel);

        _card.Child = row;
        return _card;
    }

    NonActivatingPopupHost BuildPresetPopup()
    {
        var outer = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            RowDefinitions = new RowDefinitions("*,*")
        };
        outer.SetRowSpacingMetric(ComponentMetricKeys.MarginMd);

        var quantityRow = CreatePresetRowGrid();
        var percentRow = CreatePresetRowGrid();

        // Four cards are always built per row. Extra provider values are ignored, and cards with
        // no value show "--" and do nothing when tapped.
        for (var index = 0; index < 4; index++)
        {
            // Copied per iteration because the for-loop variable is shared by all the closures.
            var quantityIndex = index;
            var quantityText = CreatePresetText();
            var quantityCard = CreatePresetCard(quantityText);
            quantityCard.Tapped += (_, _) =>
            {
                var values = GetQuantityPresetValues();
                if (quantityIndex >= values.Length) return;
                // A tap sets the value directly, shows it, raises ValueChanged, closes the popup
                // and focuses the sink. If the box had focus, UpdateLostFocusState then parses the
                // box and raises ValueChanged again with the same value.
                _value = Clamp(values[quantityIndex]);
                SetBoxText(_value);
                ValueChanged?.Invoke(_value);
                _presetPopup.IsOpen = false;
                _suppressPopupOnNextFocus = true;
                _focusSink?.Focus();
            };
            // Cards go in the even columns 0, 2, 4 and 6. AddPresetDividers fills the odd columns
            // between them.
            Grid.SetColumn(quantityCard, index * 2);
            quantityRow.Children.Add(quantityCard);
            _quantityPresetLabels.Add(quantityText);

            var percentIndex = index;
            var percentText = CreatePresetText();
            var percentCard = CreatePresetCard(percentText);
            percentCard.Tapped += (_, _) =>
            {
                // Disabled percent cards also ignore taps here, on top of IsEnabled being false.
                if (!_enableFundPercentPresets) return;
                var values = GetFundPercentPresetValues();
                if (percentIndex >= values.Length) return;
                // The percentage becomes a quantity through the resolver or GetPresetValue, and
                // the result is clamped once more.
                _value = Clamp(ResolvePercentPresetValue(values[percentIndex]));
                SetBoxText(_value);
                ValueChanged?.Invoke(_value);
                _presetPopup.IsOpen = false;
                _suppressPopupOnNextFocus = true;
                _focusSink?.Focus();
            };
            Grid.SetColumn(percentCard, index * 2);
            percentRow.Children.Add(percentCard);
            _percentPresetLabels.Add(percentText);
            _percentPresetCards.Add(percentCard);
        }

        AddPresetDividers(quantityRow);
        AddPresetDividers(percentRow);

        outer.Children.Add(quantityRow);

        Grid.SetRow(percentRow, 1);
        outer.Children.Add(percentRow);

        _popupContent = new FxBorder
        {
            MinWidth = PresetPopupMinWidth,
            Child = outer
        };
        _popupContent.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingSm);
        _popupContent.WithBackgroundKey("Brush.SurfaceTertiary");
        _popupContent.WithBorderBrushKey("Brush.Border04");
        _popupContent.BorderThickness = new Thickness(1);
        _popupContent.SetCornerRadiusMetric(ComponentMetricKeys.RadiusLg);

        RefreshFundPercentPresetState();

        // The popup opens 4 units below the card and matches its width, with a minimum of 324.
        return new NonActivatingPopupHost
        {
            PlacementTarget = _card,
            Child = _popupContent,
            MatchPlacementTargetWidth = true,
            MinWidth = PresetPopupMinWidth,
            VerticalOffset = 4
        };
    }

    private static Grid CreatePresetRowGrid()
    {
        // Seven columns: four star columns for cards alternate with three auto columns for
        // dividers, with a 16-unit gap between every column.
        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        for (var index = 0; index < 4; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            if (index < 3)
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        }
        grid.ColumnSpacing = PresetHorizontalItemGap;
        return grid;
    }

    private static void AddPresetDividers(Grid row)
    {
        // Adds a divider to each odd column, which is 1, 3 and 5 in a seven-column row.
        for (var column = 1; column < row.ColumnDefinitions.Count; column += 2)
        {
            var divider = CreatePresetDivider();
            Grid.SetColumn(divider, column);
            row.Children.Add(divider);
        }
    }

    private static Border CreatePresetDivider()
    {
        var divider = new FxBorder
        {
            Height = PresetDividerHeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        // The divider's width follows the BorderSm metric and is updated when that metric changes.
        divider.BindThemeTokens(() => divider.Width =
            ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm));
        divider.WithBackgroundKey("Brush.Divider08");
        return divider;
    }

    private void OpenPresetPopup()
    {
        if (!_enablePresetPopup) return;
        // Labels are refreshed before every opening because the providers are called again each
        // time and may return different values.
        RefreshPresetPopupValues();
        UpdatePresetPopupWidth();
        SetSpinPanelVisible(true);
        _presetPopup.IsOpen = true;
    }

    private void UpdatePresetPopupWidth()
    {
        if (_popupContent == null || _card == null) return;
        // For example, a card 280 wide gives a content width of 324, and a card 400 wide gives
        // 400.
        _popupContent.Width = Math.Max(PresetPopupMinWidth, _card.Bounds.Width);
    }

    private void RefreshPresetPopupValues()
    {
        var quantityValues = GetQuantityPresetValues();
        for (var index = 0; index < _quantityPresetLabels.Count; index++)
            _quantityPresetLabels[index].Text = index < quantityValues.Length ? $"{quantityValues[index]}手" : "--";

        var percentValues = GetFundPercentPresetValues();
        for (var index = 0; index < _percentPresetLabels.Count; index++)
            _percentPresetLabels[index].Text = index < percentValues.Length ? $"{percentValues[index]}%" : "--";

        RefreshFundPercentPresetState();
    }

    /// <summary>资金百分比预设不可用时置灰。</summary>
    private void RefreshFundPercentPresetState()
    {
        for (var index = 0; index < _percentPresetCards.Count; index++)
        {
            var card = _percentPresetCards[index];
            // Disabled cards drop to 40% opacity and show an arrow cursor. The background is reset
            // either way, which clears any hover highlight.
            card.IsEnabled = _enableFundPercentPresets;
            card.Cursor = _enableFundPercentPresets ? new Cursor(StandardCursorType.Hand) : new Cursor(StandardCursorType.Arrow);
            card.Opacity = _enableFundPercentPresets ? 1 : 0.4;
            card.Background = Themes.Brushes["Brush.SurfaceTertiary"];
        }

        foreach (var label in _percentPresetLabels)
            label.SetForegroundKey(_enableFundPercentPresets ? "Brush.TextPrimary" : "Brush.TextTertiary");
    }

    private int GetPresetValue(int percent)
    {
        // The basis is Max when it is set, otherwise the larger of the current value and max(step,
        // 10). For example, with no Max, value 4 and step 1, 30% gives ceil(3.0) = 3; with Max 25,
        // 30% gives ceil(7.5) = 8. The result is raised to Min, or to 1 when Min is null, and then
        // clamped.
        var basis = _max ?? Math.Max(_value, Math.Max(_step, 10));
        var value = (int)Math.Ceiling(basis * percent / 100d);
        value = Math.Max(value, _min ?? 1);
        return Clamp(value);
    }

    private int[] GetQuantityPresetValues()
    {
        var values = QuantityPresetValuesProvider?.Invoke();
        // A null or empty result falls back to the defaults. Any non-empty array is used as it is,
        // whatever its length.
        return values == null || values.Length == 0 ? [1, 2, 3, 5] : values;
    }

    private int[] GetFundPercentPresetValues()
    {
        var values = FundPercentPresetValuesProvider?.Invoke();
        // Same fallback rule as the quantity presets, with percentage defaults.
        return values == null || values.Length == 0 ? [30, 50, 80, 100] : values;
    }

    private int ResolvePercentPresetValue(int percent)
    {
        // The resolver's result is clamped here and again by the tap handler; the second clamp
        // changes nothing.
        if (PercentPresetValueResolver != null)
            return Clamp(PercentPresetValueResolver(percent));
        return GetPresetValue(percent);
    }

    private static TextBlock CreatePresetText()
    {
        return new FxTextBlock
        {
            Text = "--",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        }.WithForegroundKey("Brush.TextPrimary").WithFontSizeKey(FontKeys.Smaller);
    }

    private static Border CreatePresetCard(TextBlock content)
    {
        var card = new FxBorder
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = content
        };
        card.WithBackgroundKey("Brush.SurfaceTertiary");
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        card.SetPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
        card.PointerEntered += (_, _) =>
        {
            if (!card.IsEnabled) return;
            card.Background = Themes.Brushes["Brush.SurfaceHover"];
        };
        card.PointerExited += (_, _) => card.Background = Themes.Brushes["Brush.SurfaceTertiary"];
        return card;
    }

    private TradeSpinButtonPair BuildSpinPanel()
    {
        var panel = new TradeSpinButtonPair(
            StepperButtonWidth,
            StepperButtonHeight,
            StepperIconSize)
        {
            Margin = new Thickness(0, 0, StepperRightOffset, 0)
        };
        panel.SetControl("数量步进器", "调整下单手数", AutomationControlType.Spinner);
        // A press marks the stepper as held and arms the one-shot flag, so focusing the box does
        // not open the popup. The box gets focus so wheel and key steps apply to it.
        panel.SpinPressed = _ =>
        {
            _isStepperPressed = true;
            _suppressPopupOnNextFocus = true;
            _box.Focus();
            SetSpinPanelVisible(true);
            _card.BorderBrush = Themes.Brushes["PrimaryBrush"];
        };
        // Release work is posted at background priority, so _isStepperPressed stays true while
        // focus events from the release are handled. Focus returns to the box with the flag armed
        // again, and only then is the held state cleared.
        panel.SpinReleased = _ => Dispatcher.UIThread.Post(() =>
        {
            _suppressPopupOnNextFocus = true;
            _box.Focus();
            SetSpinPanelVisible(true);
            _isStepperPressed = false;
        }, DispatcherPriority.Background);
        // Each SpinInvoked call steps once, up or down by the given side.
        panel.SpinInvoked = isUpSide => { if (isUpSide) StepUp(); else StepDown(); };
        return panel;
    }

    private static string BuildAutomationName(string label, string suffix)
    {
        // A null, empty or whitespace-only label gives just the suffix.
        return string.IsNullOrWhiteSpace(label) ? suffix : label + suffix;
    }

    // ---------- 状态 ----------

    private int Clamp(int value)
    {
        // Min is applied before Max, so when Min > Max, Max wins. For example, Min 10, Max 5 and
        // value 3 give 10 and then 5.
        if (_min.HasValue && value < _min.Value) value = _min.Value;
        if (_max.HasValue && value > _max.Value) value = _max.Value;
        return value;
    }

    private void SetBoxText(int value)
    {
        // The flag is raised only around the write, so OnBoxTextChanged skips this one change.
        _suppressChange = true;
        _box.Text = value.ToString();
        _suppressChange = false;
    }

    private void StepUp() => Apply(_step);

    private void StepDown() => Apply(-_step);

    private void Apply(int delta)
    {
        // Steps from the box text when it parses, otherwise from _value. For example, with an
        // empty box, _value 3 and Step 1, StepUp gives 4.
        var current = int.TryParse(_box.Text, out var parsed) ? parsed : _value;
        _value = Clamp(current + delta);
        SetBoxText(_value);
        ValueChanged?.Invoke(_value);
        RefreshPresetPopupValues();
    }

    private void SetSpinPanelVisible(bool visible)
    {
        if (_spinPanel == null) return;
        // Opacity and hit testing are used instead of IsVisible, so the stepper column keeps its
        // width and the text box does not resize.
        _spinPanel.Opacity = visible ? 1 : 0;
        _spinPanel.IsHitTestVisible = visible;
    }

    private void RefreshSpinPanelVisibility()
    {
        // Deferred so pointer-over and focus state from the current event have settled before the
        // check.
        Dispatcher.UIThread.Post(() => SetSpinPanelVisible(ShouldShowSpinPanel()), DispatcherPriority.Background);
    }

    private bool ShouldShowSpinPanel()
    {
        return (_box?.IsFocused ?? false)
               || (_card?.IsPointerOver ?? false)
               || (_spinPanel?.IsPointerOver ?? false)
               || (_presetPopup?.IsOpen ?? false);
    }

    private void OnBoxKeyDown(object? sender, KeyEventArgs e)
    {
        // Up and Down step and are marked handled so the text box does not also act on them.
        // Escape closes the popup but leaves focus in the box.
        if (e.Key == Key.Up) { StepUp(); e.Handled = true; }
        if (e.Key == Key.Down) { StepDown(); e.Handled = true; }
        if (e.Key == Key.Escape) { _presetPopup.IsOpen = false; e.Handled = true; }
    }

    private void OnBoxTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (_suppressChange) return;
        var text = _box.Text ?? string.Empty;
        // Keeps only digit characters, and only the first five of them, so parsed values are never
        // negative and stay within 99999. For example, pasting "1a2-3456" gives "12345".
        var filtered = new string(text.Where(char.IsDigit).Take(5).ToArray());
        if (filtered != text)
        {
            _suppressChange = true;
            var caret = _box.CaretIndex;
            _box.Text = filtered;
            // The caret goes back to its old position, capped at the new text length.
            _box.CaretIndex = Math.Min(caret, filtered.Length);
            _suppressChange = false;
            text = filtered;
        }
        // Empty text returns here, so _value stays unchanged until lost focus writes it back into
        // the box.
        if (!int.TryParse(text, out var parsed)) return;
        _value = Clamp(parsed);
        // If clamping changed the number, the box is rewritten and the caret moves to the end. For
        // example, with Max 50, typing 75 shows 50. ValueChanged fires on every parseable edit,
        // even when the value is unchanged.
        if (_value != parsed) { SetBoxText(_value); _box.CaretIndex = _box.Text?.Length ?? 0; }
        ValueChanged?.Invoke(_value);
        RefreshPresetPopupValues();
    }

    private void UpdateLostFocusState()
    {
        // The focused look stays while the stepper is held, or while the popup is open and the
        // pointer is on the card or the stepper.
        var keepFocusState = _presetPopup?.IsOpen == true
                             && ((_spinPanel?.IsPointerOver ?? false)
                                 || _card?.IsPointerOver == true);
        if (_isStepperPressed || keepFocusState)
        {
            _card.BorderBrush = Themes.Brushes["PrimaryBrush"];
            SetSpinPanelVisible(true);
            return;
        }

        // With the pointer over the popup and presets enabled, the popup stays open and the border
        // stays highlighted; otherwise the popup closes.
        var popupPointerOver = _popupContent != null && _popupContent.IsPointerOver && _enablePresetPopup;
        if (!popupPointerOver) _presetPopup.IsOpen = false;
        _card.BorderBrush = Themes.Brushes[popupPointerOver ? "PrimaryBrush" : "BorderBrush"];
        // Commits the typed number, or restores the last value when the box cannot be parsed.
        // ValueChanged is raised even when the number did not change.
        if (int.TryParse(_box.Text, out var parsed))
        {
            _value = Clamp(parsed);
            SetBoxText(_value);
            ValueChanged?.Invoke(_value);
        }
        else
            SetBoxText(_value);
    }

    static Canvas BuildArrow(bool pointUp, string brushKey)
    {
        // Draws one filled path on a 7 by 4 canvas, choosing the geometry by pointUp and the fill
        // from the given brush key.
        var canvas = new Canvas { Width = 7, Height = 4 };
        var path = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse(pointUp ? "M 3.5,0 L 7,4 L 0,4 Z" : "M 0,0 L 7,0 L 3.5,4 Z")
        };
        path.BindFillBrush(brushKey);
        canvas.Children.Add(path);
        return canvas;
    }

    void SuppressTextBoxStyles()
    {
        // Styles added to this control reach the TextBox inside it, making it transparent and
        // borderless with a zero minimum height.
        Styles.Add(new Avalonia.Styling.Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Avalonia.Styling.Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Avalonia.Styling.Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Avalonia.Styling.Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2)),
                new Avalonia.Styling.Setter(TemplatedControl.ForegroundProperty, Themes.Brushes["Brush.TextPrimary"]),
                new Avalonia.Styling.Setter(MinHeightProperty, 0d)
            }
        });

        // Also clears the template's PART_BorderElement for the plain state and for each listed
        // class, overriding theme styles for those states. The empty entry matches every TextBox.
        foreach (var pseudoClass in new[] { "", ":pointerover", ":focus", ":default", ":default:pointerover", ":default:focus", ":size-md", ":size-sm" })
        {
            var captured = pseudoClass;
            Styles.Add(new Avalonia.Styling.Style(x =>
            {
                var selector = x.OfType<TextBox>();
                if (!string.IsNullOrEmpty(captured))
                    selector = selector.Class(captured);
                return selector
                    .Template()
                    .OfType<Border>()
                    .Name("PART_BorderElement");
            })
            {
                Setters =
                {
                    new Avalonia.Styling.Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Avalonia.Styling.Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Avalonia.Styling.Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });
        }
    }
}
