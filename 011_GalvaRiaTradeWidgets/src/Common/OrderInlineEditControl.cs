/*
 * Shows an order price or quantity as a compact cell inside a data grid row, and turns it into an
 * in-place text box with minus and plus step buttons when tapped. While editing, a cancel/confirm
 * popup sits below the cell and, in price mode, an error tip popup sits above it. EnterEdit clears
 * the grid selection, reloads the value from the provider, shows the input, opens the popup and
 * hooks a window-wide press handler. Typing is filtered before insertion and price text is
 * revalidated on every change. Enter or confirm applies through CloseEditor, which validates and
 * passes invariant-culture text to the apply callback; Escape, cancel, an outside press or lost
 * focus close the editor without applying. The hover, editing, row-selected and invalid flags all
 * feed UpdateAffordance, which drives the cell's buttons, background and border.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.UI;
using MediaBrushes = Avalonia.Media.Brushes;

namespace GalvaRia.Trade.Widgets.Common
{
    public sealed class OrderInlineEditControl : FxGrid
    {
        private readonly OrderInlineEditMode _mode;
        private readonly decimal _step;
        /// <summary>
        /// Read once at construction and again at every EnterEdit, so each edit session starts from
        /// the provider's latest value rather than from the last edit.
        /// </summary>
        private readonly Func<decimal> _valueProvider;
        private readonly Func<string> _displayTextProvider;
        private readonly Func<decimal, string> _editTextFormatter;
        /// <summary>
        /// Receives the parsed value as invariant-culture text; CloseEditor discards the returned
        /// task, so closing does not wait for it.
        /// </summary>
        private readonly Func<string, System.Threading.Tasks.Task> _applyAsync;
        /// <summary>
        /// Re-evaluated on every grid selection change to decide whether the step buttons stay
        /// visible without hover.
        /// </summary>
        private readonly Func<bool> _isRowSelectedEvaluator;
        /// <summary>
        /// Optional extra price rule, consulted only after the positivity and step checks pass; a
        /// null or blank result means valid.
        /// </summary>
        private readonly Func<decimal, string> _priceValidator;
        private readonly bool _allowNegativePrice;
        private readonly FxDataGrid _selectionGrid;
        private readonly FxTextBlock _displayText;
        private readonly FxTextBox _inputBox;
        private readonly Border _plusButton;
        private readonly Border _minusButton;
        private readonly FxBorder _displayBorder;
        private readonly FxPopup _editPopup;
        private readonly FxPopup _invalidTipPopup;
        private readonly FxTextBlock _invalidTipText;
        private readonly Border _confirmButton;
        private readonly FxTextBlock _confirmLabel;
        /// <summary>
        /// Last normalized value; ParseInput falls back to it whenever the typed text is unchanged
        /// or cannot be parsed.
        /// </summary>
        private decimal _currentValue;
        private bool _isEditing;
        private bool _isHovered;
        private bool _isRowSelected;
        /// <summary>
        /// Together with the message field, this is the single source for the error border, the tip
        /// popup and the confirm button's disabled look.
        /// </summary>
        private bool _isInputInvalid;
        private string _inputInvalidMessage;
        /// <summary>
        /// Raised around the popup button handlers so that focus leaving the text box during those
        /// taps does not trigger a second close.
        /// </summary>
        private bool _suppressLostFocus;
        /// <summary>
        /// The element that holds the outside-press handler; a non-null value means the handler is
        /// attached, so it is attached at most once.
        /// </summary>
        private InputElement _outsideClickRoot;
        private EventHandler<PointerPressedEventArgs> _outsideClickHandler;
        /// <summary>
        /// Resolved through the theme token helper and used only for the error tip background.
        /// </summary>
        private static readonly string InlineEditInvalidTipBackgroundKey =
            FxComponentThemeTokens.BrushKey("avalonia.popup.popover", "background");
        // 行内编辑显示头保留主题令牌取色，避免让价量值误入交易状态专用色。
        private static readonly IBrush InlineEditDisplayBackground = Themes.Brushes!["Brush.SurfaceQuaternary"];
        /// <summary>
        /// Border colour while editing; it is also used as the caret colour.
        /// </summary>
        private static readonly IBrush InlineEditActiveBrush = Themes.Brushes!["Brush.BorderActive"];
        /// <summary>
        /// Border colour while the price input is invalid, which overrides the editing colour.
        /// </summary>
        private static readonly IBrush InlineEditInvalidBrush = Themes.Brushes!["Brush.StatusError100"];

        // 行内编辑保持单行展示，避免量价输入区撑高行高导致后续行遮挡。
        private const double InlineEditDisplayHeight = 20d;

        // 弹窗尺寸按参考图固定。
        private const double InlineEditPopupWidth = 138d;
        private const double InlineEditPopupHeight = 40d;
        /// <summary>
        /// Height of each cancel/confirm hit area inside the popup.
        /// </summary>
        private const double InlineEditPopupActionHeight = 28d;
        private const double InlineEditPopupDividerHeight = 16d;
        private const double InlineEditPopupDividerWidth = 0.5d;
        private const double InlineEditInvalidTipBottomMargin = 4d;
        /// <summary>
        /// Default error text, used for unparseable, non-positive or off-step prices and whenever a
        /// validator returns a blank message.
        /// </summary>
        private const string TickInvalidTipText = "委托价格应为最小变动价位的整数倍";

        /// <summary>
        /// Raised at the start of EnterEdit, before the editing flag is set and before the grid
        /// selection is cleared.
        /// </summary>
        public event EventHandler? EditStarted;
        /// <summary>
        /// Raised only when CloseEditor actually closes something; detaching from the visual tree
        /// does not raise it.
        /// </summary>
        public event EventHandler? EditClosed;

        /// <summary>
        /// Builds the whole visual tree up front and wires all events; nothing is created lazily,
        /// so both popups exist for the control's whole life.
        /// </summary>
        public OrderInlineEditControl(
            FxDataGrid selectionGrid,
            OrderInlineEditMode mode,
            decimal step,
            double minEditorWidth,
            Func<decimal> valueProvider,
            Func<string> displayTextProvider,
            Func<decimal, string> editTextFormatter,
            Func<string, System.Threading.Tasks.Task> applyAsync,
            Func<bool> isRowSelected,
            Func<decimal, string>? priceValidator = null,
            bool allowNegativePrice = false)
        {
            _selectionGrid = selectionGrid ?? throw new ArgumentNullException(nameof(selectionGrid));
            _mode = mode;
            // A non-positive step falls back by mode: for example, step 0 gives 0.01 for Price and
            // 1 for any other mode.
            _step = step > 0 ? step : mode == OrderInlineEditMode.Price ? 0.01m : 1m;
            _valueProvider = valueProvider ?? throw new ArgumentNullException(nameof(valueProvider));
            _displayTextProvider = displayTextProvider ?? throw new ArgumentNullException(nameof(displayTextProvider));
            _editTextFormatter = editTextFormatter ?? throw new ArgumentNullException(nameof(editTextFormatter));
            _applyAsync = applyAsync ?? throw new ArgumentNullException(nameof(applyAsync));
            _isRowSelectedEvaluator = isRowSelected ?? throw new ArgumentNullException(nameof(isRowSelected));
            _priceValidator = priceValidator;
            _allowNegativePrice = allowNegativePrice;
            // Normalized at once so a quantity such as 2.7 starts as 2 and a negative price starts
            // as 0 unless negatives are allowed.
            _currentValue = NormalizeValue(_valueProvider());
            _isRowSelected = _isRowSelectedEvaluator();
            HorizontalAlignment = HorizontalAlignment.Stretch;
            MinWidth = minEditorWidth;

            _displayText = new FxTextBlock
            {
                Text = _displayTextProvider(),
                Foreground = Themes.Brushes!["Brush.TextPrimary"],
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            _displayText.SetFontSizeKey(FontKeys.Smallest);

            // Hidden until editing starts and given the display's height so switching modes does
            // not change the row height.
            _inputBox = new FxTextBox
            {
                Text = _editTextFormatter(_currentValue),
                BorderThickness = new Thickness(0),
                BorderBrush = MediaBrushes.Transparent,
                Background = Themes.Brushes!["Brush.SurfaceButtonBrand10"],
                Padding = new Thickness(0),
                Margin = new Thickness(4, 0),
                MinWidth = 0,
                MinHeight = 0,
                Height = InlineEditDisplayHeight,
                Size = GalvaRia.UI.GalvaRiaControlSize.Small,
                TextAlignment = TextAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                HorizontalContentAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                IsVisible = false,
                CaretBrush = InlineEditActiveBrush,
                SelectionBrush = Themes.Brushes!["Brush.SurfaceButtonBrand10"],
                FocusAdorner = null
            };
            _inputBox.SetFontSizeKey(FontKeys.Smallest);

            // Hidden at first; UpdateAffordance shows them on hover, while editing or when the row
            // is selected.
            _plusButton = CreateInlineStepButton(FigmaIconKeys.CommonAdd24);
            _minusButton = CreateInlineStepButton(FigmaIconKeys.CommonMinus24);
            _plusButton.IsVisible = false;
            _minusButton.IsVisible = false;

            // Three columns of minus, value and plus; the display text and the input box share the
            // middle column and only one is visible at a time.
            var valueBody = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(_minusButton, 0);
            Grid.SetColumn(_displayText, 1);
            Grid.SetColumn(_inputBox, 1);
            Grid.SetColumn(_plusButton, 2);
            valueBody.Children.Add(_minusButton);
            valueBody.Children.Add(_displayText);
            valueBody.Children.Add(_inputBox);
            valueBody.Children.Add(_plusButton);

            // Serves as the tap target and as the placement anchor for both popups;
            // UpdateAffordance restyles its background and border.
            _displayBorder = new FxBorder
            {
                Height = InlineEditDisplayHeight,
                MinWidth = minEditorWidth,
                Background = InlineEditDisplayBackground,
                BorderBrush = MediaBrushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(2),
                Padding = new Thickness(2, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Stretch,
                Cursor = new Cursor(StandardCursorType.Hand),
                Child = valueBody,
                Classes = { "order-inline-edit-host" }
            };

            // The cancel label is discarded, while the confirm label is kept so its colour can
            // reflect validity.
            var cancelButton = CreateInlineEditPopupAction("取消", 56, "Brush.TextSecondary", out _);
            _confirmButton = CreateInlineEditPopupAction("确认修改", 72, "Brush.TextBrand", out _confirmLabel);
            var actionGrid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,*"),
                VerticalAlignment = VerticalAlignment.Center
            };
            var divider = new Border
            {
                Width = InlineEditPopupDividerWidth,
                Height = InlineEditPopupDividerHeight,
                Background = Themes.Brushes!["Brush.Divider12"],
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(cancelButton, 0);
            Grid.SetColumn(divider, 1);
            Grid.SetColumn(_confirmButton, 2);
            actionGrid.Children.Add(cancelButton);
            actionGrid.Children.Add(divider);
            actionGrid.Children.Add(_confirmButton);

            var popupBorder = new FxBorder
            {
                Width = InlineEditPopupWidth,
                Height = InlineEditPopupHeight,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(4, 0),
                Child = actionGrid
            };
            popupBorder.SetBackgroundKey("Brush.Menu.Background");
            popupBorder.SetBorderBrushKey("Brush.Border12");
            // Light dismiss is off, so this popup closes only through CloseEditor, which the
            // buttons, keys, outside-press handler and lost-focus check all call.
            _editPopup = new FxPopup
            {
                IsLightDismissEnabled = false,
                PlacementTarget = _displayBorder,
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                Child = popupBorder
            };
            _invalidTipPopup = BuildInvalidTipPopup(_displayBorder, out _invalidTipText);
            // Both popups are added as children so they live and detach together with this
            // control.
            Children.Add(_displayBorder);
            Children.Add(_editPopup);
            Children.Add(_invalidTipPopup);

            // Removed again in OnDetachedFromVisualTree so the grid does not keep this control
            // alive.
            _selectionGrid.SelectionChanged += OnSelectionChanged;
            DetachedFromVisualTree += OnDetachedFromVisualTree;
            _displayBorder.PointerEntered += (_, _) =>
            {
                _isHovered = true;
                UpdateAffordance();
            };
            _displayBorder.PointerExited += (_, _) =>
            {
                _isHovered = false;
                UpdateAffordance();
            };
            _displayBorder.Tapped += OnDisplayTapped;
            // Marked handled so the tap does not also reach the display border's handler; the step
            // is applied after EnterEdit reloads the value, so it builds on the fresh value.
            _plusButton.Tapped += (_, e) =>
            {
                e.Handled = true;
                if (!_isEditing)
                {
                    EnterEdit();
                }
                // Example: price 10.00 with step 0.01 becomes 10.01; a quantity of 1 decremented
                // gives 0, which NormalizeValue raises back to 1.
                SetValue(ParseInput() + _step);
            };
            _minusButton.Tapped += (_, e) =>
            {
                e.Handled = true;
                if (!_isEditing)
                {
                    EnterEdit();
                }
                SetValue(ParseInput() - _step);
            };
            // Registered on the tunnel route so the filter can reject characters before the text
            // box inserts them.
            _inputBox.AddHandler(InputElement.TextInputEvent, OnInputText, RoutingStrategies.Tunnel);
            // Fires for programmatic changes too, so SetValue and EnterEdit also trigger
            // validation while editing.
            _inputBox.TextChanged += (_, _) => UpdateInputValidation();
            _inputBox.KeyDown += OnInputKeyDown;
            _inputBox.LostFocus += OnInputLostFocus;
            // While input is invalid the tap does nothing; the greyed label and arrow cursor only
            // signal this, the check here enforces it.
            _confirmButton.Tapped += (_, e) =>
            {
                e.Handled = true;
                if (_isInputInvalid)
                {
                    return;
                }
                _suppressLostFocus = true;
                CloseEditor(apply: true);
                _suppressLostFocus = false;
            };
            cancelButton.Tapped += (_, e) =>
            {
                e.Handled = true;
                _suppressLostFocus = true;
                CloseEditor(apply: false);
                _suppressLostFocus = false;
            };

            UpdateAffordance();
        }

        /// <summary>
        /// Does nothing when neither the popup nor the editing flag is active, so repeated calls
        /// from several close paths are harmless.
        /// </summary>
        public void CloseEditor(bool apply = false)
        {
            if (!_editPopup.IsOpen && !_isEditing)
            {
                return;
            }

            DetachOutsideClickHandler();
            if (apply)
            {
                // A failed price check returns early with the editor still open and the error
                // shown, so the user can correct the value.
                if (!ValidateBeforeApply())
                {
                    return;
                }
                // Sends the parsed and normalized value, not the raw text, so thousands separators
                // or a trailing dot never reach the callback.
                _ = _applyAsync(ParseInput().ToString(CultureInfo.InvariantCulture));
            }

            _editPopup.IsOpen = false;
            _isEditing = false;
            SetInputInvalid(false);
            if (_invalidTipPopup is not null)
            {
                _invalidTipPopup.IsOpen = false;
            }
            UpdateConfirmButtonEnabled();
            _inputBox.IsVisible = false;
            _displayText.IsVisible = true;
            // Refreshed from the display provider rather than from the input, so the cell shows
            // whatever the provider reports after the apply call.
            _displayText.Text = _displayTextProvider();
            UpdateAffordance();
            EditClosed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Ignored when already editing, which lets the step buttons call it on every tap without
        /// restarting the session.
        /// </summary>
        private void EnterEdit()
        {
            if (_isEditing)
            {
                return;
            }

            EditStarted?.Invoke(this, EventArgs.Empty);
            _isEditing = true;
            // Clearing the row selection fires SelectionChanged, which re-evaluates the
            // row-selected flag before the affordance refresh below.
            if (_selectionGrid.SelectedItem is not null)
            {
                _selectionGrid.SelectedItem = null;
            }
            // The reloaded text is then cleared of any error flag, so the session opens in a
            // valid-looking state.
            _currentValue = NormalizeValue(_valueProvider());
            _inputBox.Text = _editTextFormatter(_currentValue);
            SetInputInvalid(false);
            _displayText.IsVisible = false;
            _inputBox.IsVisible = true;
            UpdateAffordance();

            // Focus comes before SelectAll so the first keystroke replaces the whole value; the
            // outside-press handler is hooked last, once the popup is open.
            _inputBox.Focus();
            _inputBox.SelectAll();
            _editPopup.IsOpen = true;
            AttachOutsideClickHandler();
        }

        /// <summary>
        /// Every stepped value passes through NormalizeValue and the formatter, and the caret moves
        /// to the end so further typing appends.
        /// </summary>
        private void SetValue(decimal value)
        {
            _currentValue = NormalizeValue(value);
            _inputBox.Text = _editTextFormatter(_currentValue);
            _inputBox.CaretIndex = _inputBox.Text?.Length ?? 0;
        }

        /// <summary>
        /// When the text still equals the formatted current value, the stored value is returned
        /// unformatted; for example, if the formatter shows 10.005 as "10.01", an untouched box
        /// still yields 10.005.
        /// </summary>
        private decimal ParseInput()
        {
            if (string.Equals(_inputBox.Text, _editTextFormatter(_currentValue), StringComparison.Ordinal))
            {
                return _currentValue;
            }

            // NumberStyles.Any with the invariant culture accepts forms such as "1,000.5";
            // anything unparseable keeps the current value instead of failing.
            return decimal.TryParse(_inputBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var result)
                ? NormalizeValue(result)
                : _currentValue;
        }

        /// <summary>
        /// Price is clamped at 0 unless negatives are allowed; any other mode is truncated toward
        /// zero and held at 1 or more, so 0.9 becomes 1 and -3 becomes 1.
        /// </summary>
        private decimal NormalizeValue(decimal value)
        {
            if (_mode == OrderInlineEditMode.Price)
            {
                return _allowNegativePrice ? value : Math.Max(0m, value);
            }

            return Math.Max(1m, Math.Truncate(value));
        }

        /// <summary>
        /// The error border takes priority over the editing border; with neither, the border is
        /// transparent and zero-thick, so the cell looks like plain text.
        /// </summary>
        private void UpdateAffordance()
        {
            var showAffordance = _isHovered || _isEditing || _isRowSelected;
            _plusButton.IsVisible = showAffordance;
            _minusButton.IsVisible = showAffordance;
            _displayBorder.SetBackgroundKey(_isEditing ? "Brush.SurfaceButtonBrand10" : "Brush.SurfaceQuaternary");
            _displayBorder.BorderBrush = _isInputInvalid
                ? InlineEditInvalidBrush
                : _isEditing ? InlineEditActiveBrush : Brushes.Transparent;
            _displayBorder.BorderThickness = _isEditing || _isInputInvalid ? new Thickness(1) : new Thickness(0);
        }

        /// <summary>
        /// Only prices are checked here; quantities always pass because ParseInput already
        /// truncates and clamps them.
        /// </summary>
        private bool ValidateBeforeApply()
        {
            if (_mode != OrderInlineEditMode.Price)
            {
                return true;
            }

            // The raw text is checked rather than the normalized value, so a negative price is
            // rejected instead of being silently clamped to 0.
            var message = decimal.TryParse(
                    _inputBox.Text,
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var value)
                ? GetPriceValidationMessage(value)
                : TickInvalidTipText;
            SetInputInvalid(message is not null, message);
            if (message is not null)
            {
                // On failure the text is refocused and selected so the user can retype at once.
                _inputBox.Focus();
                _inputBox.SelectAll();
            }
            return message is null;
        }

        /// <summary>
        /// Runs on every text change; an empty box while typing counts as invalid and shows the
        /// default message.
        /// </summary>
        private void UpdateInputValidation()
        {
            if (_mode != OrderInlineEditMode.Price || !_isEditing)
            {
                return;
            }

            if (!decimal.TryParse(_inputBox.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var value))
            {
                SetInputInvalid(true, TickInvalidTipText);
                return;
            }

            var message = GetPriceValidationMessage(value);
            SetInputInvalid(message is not null, message);
        }

        /// <summary>
        /// Without negative support, 0 and negatives fail; with it they go on to the step check,
        /// and only then is the caller's validator asked.
        /// </summary>
        private string? GetPriceValidationMessage(decimal value)
        {
            if ((value <= 0m && !_allowNegativePrice) || !IsAlignedToStep(value))
            {
                return TickInvalidTipText;
            }

            return _priceValidator?.Invoke(value);
        }

        /// <summary>
        /// Returns early when neither the flag nor the message changed, so each keystroke does not
        /// redo the styling and popup work.
        /// </summary>
        private void SetInputInvalid(bool invalid, string? message = null)
        {
            var normalizedMessage = invalid
                ? string.IsNullOrWhiteSpace(message) ? TickInvalidTipText : message
                : null;
            var messageChanged = !string.Equals(_inputInvalidMessage, normalizedMessage, StringComparison.Ordinal);
            if (_isInputInvalid == invalid && !messageChanged)
            {
                return;
            }

            _isInputInvalid = invalid;
            _inputInvalidMessage = normalizedMessage;
            if (_invalidTipText is not null)
            {
                _invalidTipText.Text = _inputInvalidMessage ?? TickInvalidTipText;
            }
            UpdateAffordance();
            UpdateInvalidTipVisibility();
            UpdateConfirmButtonEnabled();
        }

        /// <summary>
        /// The tip is shown only in price mode while editing and invalid, and IsOpen is written
        /// only when it actually changes.
        /// </summary>
        private void UpdateInvalidTipVisibility()
        {
            if (_invalidTipPopup is null)
            {
                return;
            }

            var shouldOpen = _isEditing && _isInputInvalid && _mode == OrderInlineEditMode.Price;
            if (_invalidTipPopup.IsOpen != shouldOpen)
            {
                _invalidTipPopup.IsOpen = shouldOpen;
            }
        }

        /// <summary>
        /// Only the appearance changes; the confirm tap handler is what blocks an invalid apply.
        /// </summary>
        private void UpdateConfirmButtonEnabled()
        {
            if (_confirmButton is null || _confirmLabel is null)
            {
                return;
            }

            var enabled = !_isInputInvalid;
            _confirmLabel.SetForegroundKey(enabled ? "Brush.TextBrand" : "Brush.TextDisable");
            _confirmButton.Cursor = new Cursor(enabled ? StandardCursorType.Hand : StandardCursorType.Arrow);
        }

        /// <summary>
        /// The step is always positive after construction, so the comparison uses the remainder
        /// with a tolerance of one thousandth of the step.
        /// </summary>
        private bool IsAlignedToStep(decimal value)
        {
            if (_step <= 0)
            {
                return true;
            }

            // Abs handles negative prices, since decimal % keeps the dividend's sign; for example,
            // -0.10 % 0.05 gives 0.
            var remainder = Math.Abs(value % _step);
            var tolerance = _step / 1000m;
            // Example with step 0.05: 10.03 leaves 0.03, which exceeds both 0.00005 and 0.05 -
            // 0.03, so it fails, while 10.05 leaves 0 and passes.
            return remainder <= tolerance || (_step - remainder) <= tolerance;
        }

        private void AttachOutsideClickHandler()
        {
            if (_outsideClickRoot is not null)
            {
                return;
            }

            // Hooked at the window when one is found, otherwise at the grid, so presses anywhere
            // in that tree are seen.
            _outsideClickRoot = TopLevel.GetTopLevel(this) as InputElement ?? _selectionGrid;
            _outsideClickHandler = (_, e) =>
            {
                // Ignores presses once editing has ended, since the handler may outlive the
                // session until it is detached.
                if (!_isEditing || !_editPopup.IsOpen)
                {
                    return;
                }

                var source = e.Source;
                var inDisplayHost = IsPointerSourceInside(this, source);
                // Pointer-over is checked as well as visual ancestry, so a press on the popup
                // still counts as inside when its source is not under the popup child.
                var inPopup = _editPopup.Child is not null
                    && (_editPopup.Child.IsPointerOver || IsPointerSourceInside(_editPopup.Child, source));
                if (!inDisplayHost && !inPopup)
                {
                    CloseEditor(apply: false);
                }
            };
            // Tunnel routing with handledEventsToo means the handler sees a press before any
            // control can mark it handled.
            _outsideClickRoot.AddHandler(InputElement.PointerPressedEvent, _outsideClickHandler, RoutingStrategies.Tunnel, handledEventsToo: true);
        }

        /// <summary>
        /// Both references are cleared even if removal was skipped, so the next EnterEdit attaches
        /// a new handler.
        /// </summary>
        private void DetachOutsideClickHandler()
        {
            if (_outsideClickRoot is not null && _outsideClickHandler is not null)
            {
                _outsideClickRoot.RemoveHandler(InputElement.PointerPressedEvent, _outsideClickHandler);
            }

            _outsideClickRoot = null;
            _outsideClickHandler = null;
        }

        /// <summary>
        /// The row-selected state comes only from the supplied evaluator; the event arguments are
        /// not used.
        /// </summary>
        private void OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            _isRowSelected = _isRowSelectedEvaluator();
            UpdateAffordance();
        }

        /// <summary>
        /// Taps that come from a step button or its icon are left to that button's own handler,
        /// which also enters edit mode.
        /// </summary>
        private void OnDisplayTapped(object? sender, TappedEventArgs e)
        {
            if (e.Source is Visual source && (
                ReferenceEquals(source, _plusButton)
                || ReferenceEquals(source, _minusButton)
                || source.GetVisualAncestors().Any(v => ReferenceEquals(v, _plusButton) || ReferenceEquals(v, _minusButton))))
            {
                return;
            }
            e.Handled = true;
            EnterEdit();
        }

        /// <summary>
        /// If any character in the incoming text is not allowed, the whole input is dropped, so
        /// pasting "1,5" inserts nothing.
        /// </summary>
        private void OnInputText(object? sender, TextInputEventArgs e)
        {
            if (string.IsNullOrEmpty(e.Text))
            {
                return;
            }

            // The insertion point is the caret when nothing is selected, otherwise the lower end
            // of the selection, because a leading minus is allowed only at position 0.
            var selectionStart = _inputBox.SelectionStart == _inputBox.SelectionEnd
                ? _inputBox.CaretIndex
                : Math.Min(_inputBox.SelectionStart, _inputBox.SelectionEnd);
            foreach (var ch in e.Text)
            {
                var allowDigit = char.IsDigit(ch);
                // A dot is allowed only in price mode and only while the text has no dot yet;
                // quantity mode accepts digits alone.
                var allowDot = _mode == OrderInlineEditMode.Price
                    && ch == '.'
                    && (_inputBox.Text?.Contains('.') != true);
                var allowNegative = _mode == OrderInlineEditMode.Price
                    && _allowNegativePrice
                    && ch == '-'
                    && selectionStart == 0
                    && (_inputBox.Text?.StartsWith("-", StringComparison.Ordinal) != true);
                if (!allowDigit && !allowDot && !allowNegative)
                {
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Each handled key is marked handled so the text box does not also act on it, for example
        /// moving the caret on Up or Down.
        /// </summary>
        private void OnInputKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CloseEditor(apply: true);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Escape)
            {
                CloseEditor(apply: false);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Up)
            {
                SetValue(ParseInput() + _step);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Down)
            {
                SetValue(ParseInput() - _step);
                e.Handled = true;
            }
        }

        /// <summary>
        /// The check is deferred at background priority so the focus change and pointer state
        /// settle before deciding whether the editor should close.
        /// </summary>
        private void OnInputLostFocus(object? sender, RoutedEventArgs e)
        {
            if (_suppressLostFocus)
            {
                return;
            }

            Dispatcher.UIThread.Post(
                () =>
                {
                    if (_suppressLostFocus || !_editPopup.IsOpen)
                    {
                        return;
                    }
                    // Focus moving to the popup buttons or to a step button keeps the editor open,
                    // judged by whether the pointer is over them when the check runs.
                    var childFocused = _editPopup.Child is not null && _editPopup.Child.IsPointerOver;
                    var buttonFocused = _plusButton.IsPointerOver || _minusButton.IsPointerOver;
                    if (!childFocused && !buttonFocused)
                    {
                        CloseEditor(apply: false);
                    }
                },
                Avalonia.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Removes the window-wide handler and the grid subscription; the editing flags are left as
        /// they are and EditClosed is not raised.
        /// </summary>
        private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
        {
            DetachOutsideClickHandler();
            _selectionGrid.SelectionChanged -= OnSelectionChanged;
        }

        /// <summary>
        /// Returns false for a null target or a non-visual source; otherwise true when the source
        /// is the target or lies anywhere below it.
        /// </summary>
        private static bool IsPointerSourceInside(Control? target, object? source)
        {
            if (target is not null && source is Visual visual)
            {
                return ReferenceEquals(visual, target)
                       || visual.GetVisualAncestors().Any(ancestor => ReferenceEquals(ancestor, target));
            }

            return false;
        }

        /// <summary>
        /// The transparent background makes the whole 18 by 18 square respond to the pointer, not
        /// only the 16 by 16 icon drawn in it.
        /// </summary>
        private static Border CreateInlineStepButton(string iconKey)
        {
            var icon = new GalvaRiaIcon
            {
                IconKey = iconKey,
                FillColorKey = "Brush.IconPrimary",
                HoverFillResourceKey = "Brush.IconActive",
                Width = InlineEditPopupDividerHeight,
                Height = InlineEditPopupDividerHeight,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            return new Border
            {
                Width = 18,
                Height = 18,
                Background = Brushes.Transparent,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon
            };
        }

        /// <summary>
        /// The label and its hit area share one width, and the label is returned through the out
        /// parameter so the caller can recolour it later.
        /// </summary>
        private static Border CreateInlineEditPopupAction(string text, double width, string foregroundKey, out FxTextBlock label)
        {
            label = new FxTextBlock
            {
                Text = text,
                Width = width,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            label.SetForegroundKey(foregroundKey);
            label.SetFontSizeKey(FontKeys.Smallest);

            return new FxBorder
            {
                Width = width,
                Height = InlineEditPopupActionHeight,
                Background = Brushes.Transparent,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(0),
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center,
                Child = label
            };
        }

        /// <summary>
        /// Placed above the anchor with a small bottom margin so it does not cover the cell; light
        /// dismiss is off, so only the validation and close code open or close it.
        /// </summary>
        private static FxPopup BuildInvalidTipPopup(Control anchor, out FxTextBlock messageText)
        {
            var icon = new GalvaRiaIcon
            {
                IconKey = FigmaIconKeys.CommonAlert24,
                FillColorKey = "Brush.IconSecondary",
                Width = 12,
                Height = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            messageText = new FxTextBlock
            {
                Text = TickInvalidTipText,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.NoWrap
            };
            messageText.SetForegroundKey("Brush.TextPrimary");
            messageText.SetFontSizeKey(FontKeys.Smallest);

            var body = new StackPanel
            {
                Orientation = global::Avalonia.Layout.Orientation.Horizontal,
                Spacing = 4,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    icon,
                    messageText
                }
            };

            var tipBorder = new FxBorder
            {
                Padding = new Thickness(8, 4),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(0, 0, 0, InlineEditInvalidTipBottomMargin),
                Child = body
            };
            tipBorder.SetBackgroundKey(InlineEditInvalidTipBackgroundKey);
            tipBorder.SetBorderBrushKey("Brush.Border12");
            tipBorder.BorderThickness = new Thickness(1);

            return new FxPopup
            {
                IsLightDismissEnabled = false,
                PlacementTarget = anchor,
                Placement = PlacementMode.TopEdgeAlignedLeft,
                Child = tipBorder
            };
        }
    }
}
