/*
 * Implements a price entry control that pairs a numeric text box with an optional inner label, a
 * two-button stepper, a popup of reference price types and a validation callout. Typed text is
 * filtered, parsed and clamped into _value, and arrow keys, the wheel and the stepper move it by
 * the minimum tick. Finishing an edit may round the value to the tick grid. Choosing a popup card
 * switches to a special mode: the box is hidden, a label shows the type name, and GetPriceInfo
 * reports that type with a zero price. Validation checks tick alignment, then the optional
 * PriceValidator, and drives the red border and the callout, while handlers on the owning TopLevel
 * and window end editing when the pointer presses elsewhere or the window deactivates.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace GalvaRia.CompositeControl.TradeControl;

/// <summary>
/// Editing state is tracked by _isEditingActive rather than by focus alone, because the stepper,
/// popup and card can hold an edit open while the text box is briefly unfocused. FinishEditing is
/// the single exit that commits the text and raises LostEditingFocus.
/// </summary>
public class PriceInputField : UserControl, IDisposable
{
    /// <summary>
    /// The order of this array sets the left-to-right order of the popup cards built by
    /// BuildTypePopup.
    /// </summary>
    private static readonly OrderType[] SpecialPriceTypes = new[] { OrderType.Last, OrderType.CounterParty, OrderType.Market, OrderType.Best, OrderType.Middle };
    /// <summary>
    /// Used when the field is constructed with allowMiddlePrice false, so the popup then offers
    /// four cards instead of five.
    /// </summary>
    private static readonly OrderType[] SpecialPriceTypesWithoutMiddle = Array.FindAll(SpecialPriceTypes, (type) => type != OrderType.Middle);
    /// <summary>
    /// Source for GetSelectablePriceTypes, which hands out a clone or a filtered copy, so callers
    /// never receive this shared static array itself.
    /// </summary>
    private static readonly OrderType[] SelectablePriceTypes = new[] { OrderType.Last, OrderType.CounterParty, OrderType.Market, OrderType.Best, OrderType.Middle };
    /// <summary>
    /// Width of the label column, applied only when a non-empty label is passed; otherwise that
    /// column collapses to zero.
    /// </summary>
    private const double FieldLabelWidth = 64;
    /// <summary>
    /// Floor for the popup width: UpdateTypePopupWidth takes the larger of this and the card's
    /// measured width.
    /// </summary>
    private const double TypePopupMinWidth = 324;
    private const double TypePopupCardHeight = 24.0;
    private const double TypePopupDividerHeight = 16;
    private const double StepperButtonWidth = 30;
    private const double DefaultCardHeight = 36;
    private const double DefaultStepperButtonHeight = 15;
    private const double DefaultStepperIconSize = 20;
    /// <summary>
    /// A negative right margin pulls the stepper 4 units into the card's right padding.
    /// </summary>
    private const double StepperRightOffset = -4;
    /// <summary>
    /// Display text for OrderType.Market in the popup cards and the special-mode label, used
    /// instead of its enum description.
    /// </summary>
    private const string MarketOrderDisplayText = "涨跌停价";

    private readonly double _cardHeight;
    private readonly double _stepperButtonHeight;
    private readonly double _stepperIconSize;
    /// <summary>
    /// Fixed at construction; when false, SetPriceType maps Middle to CounterParty and the popup
    /// omits the Middle card.
    /// </summary>
    private readonly bool _allowMiddlePrice;
    private Border _card;
    private TextBox _box;
    private Control _focusSink;
    private TextBlock _typeLabel;
    /// <summary>
    /// Filled by BuildTypePopup; each entry links a popup card to its type and display text so
    /// SetPriceType and UpdateTypeSelectionVisual can find it.
    /// </summary>
    private readonly List<(Border Card, OrderType Type, string TypeName)> _typeCards = new();
    private NonActivatingPopupHost _typePopup;
    private GalvaRiaValidationCallout _validationCallout;
    private Border _popupContent;
    private TradeSpinButtonPair _spinPanel;
    private TopLevel _ownerTopLevel;
    private Window _ownerWindow;
    /// <summary>
    /// Guards AttachOwnerPointerDismissHandler so at most one deferred retry is pending while no
    /// TopLevel exists yet.
    /// </summary>
    private bool _dismissHandlerRetryScheduled;

    /// <summary>
    /// Last committed numeric price. It keeps its value through special mode and is shown again
    /// when the box returns.
    /// </summary>
    private decimal _value;
    /// <summary>
    /// Kept positive by the MinTick setter and by RefreshMinTickFromProvider, though the tick
    /// helpers still guard against zero.
    /// </summary>
    private decimal _minTick = 0.01m;
    private decimal? _min;
    private decimal? _max;
    /// <summary>
    /// Set around programmatic writes to _box.Text so the TextChanged handler ignores them instead
    /// of re-parsing and raising ValueChanged.
    /// </summary>
    private bool _suppressChange;
    /// <summary>
    /// One-shot flag consumed by the box's next GotFocus. It is set when code moves focus there
    /// (stepping, restoring, the stepper) so the type popup does not open on that focus.
    /// </summary>
    private bool _suppressPopupOnNextFocus;
    private bool _isStepperPressed;
    /// <summary>
    /// Set by the popup content's tunnel handler and cleared by owner presses and popup close, so
    /// deactivation and FinishEditing can tell that a click landed in the popup.
    /// </summary>
    private bool _pointerPressedInsidePopup;
    /// <summary>
    /// True from the box's GotFocus until FinishEditing ends the edit; the owner window handlers
    /// act only while an edit is active.
    /// </summary>
    private bool _isEditingActive;
    private string _normalBackgroundBrushKey = "Brush.SurfaceQuinary";
    private OrderType _selectedPriceType = OrderType.Limit;
    private bool _isSpecialPriceMode;
    private bool _isPriceInvalid;
    private const string TickInvalidTipText = "委托价格应为最小变动价位的整数倍";
    /// <summary>
    /// Text shown by the callout. While the field is valid it rests at the tick message, giving
    /// SetInvalidState a non-null baseline to compare against.
    /// </summary>
    private string _activeInvalidMessage = TickInvalidTipText;

    /// <summary>
    /// Selects the brush key used for the card background in its normal state.
    /// </summary>
    public void SetNormalBackgroundKey(string brushKey)
    {
        if (string.IsNullOrWhiteSpace(brushKey)) throw new ArgumentException("Price input background brush key cannot be empty.", nameof(brushKey));
        _normalBackgroundBrushKey = brushKey;
        // The card's PointerExited handler reads the stored key, so later hover exits pick it up;
        // the direct set updates the card immediately.
        if (_card is null) return;
        _card.SetBackgroundKey(brushKey);
    }

    /// <summary>Current value is an exact multiple of the configured minimum tick.</summary>
    public bool IsTickAligned => IsAlignedToTick(_value);

    /// <summary>
    /// Optional price-band validator. Returns a tip for an invalid price or null;
    /// a returned message marks the field invalid (card red + callout).
    /// </summary>
    public Func<decimal, string> PriceValidator { get; set; }

    /// <summary>
    /// Checks tick alignment. A misaligned value shows the alignment message;
    /// an aligned value re-runs the full validation pipeline.
    /// </summary>
    public bool ValidateTickAlignment()
    {
        // Special price (涨跌停价/对手价/…) is a computed mode with no tick-grid value.
        if (_isSpecialPriceMode) return true;

        // A misaligned value reports the tick message without running PriceValidator. An aligned
        // value goes through the full pipeline, which may still mark the band invalid while this
        // method returns true.
        var aligned = IsAlignedToTick(_value);
        if (!aligned)
        {
            SetInvalidState(true, TickInvalidTipText);
            return aligned;
        }
        RefreshValidation();
        return aligned;
    }

    /// <summary>
    /// Re-runs the single validation pipeline (tick alignment first, then the
    /// PriceValidator price band) so both states share the same tip.
    /// </summary>
    public void RefreshValidation()
    {
        // Reference/computed price types (涨跌停价/对手价/中间价/…) have no
        // tick-grid value — never linger a stale manual-path error tip.
        if (_isSpecialPriceMode)
        {
            SetInvalidState(false, null);
            return;
        }
        EvaluateValidation(_value);
    }

    /// <summary>
    /// Lets the trade form surface its own (e.g. volume) validation through
    /// this field's shared error state. A null/blank message runs the
    /// standard pipeline instead.
    /// </summary>
    public void SetExternalValidationMessage(string message)
    {
        if (_isSpecialPriceMode)
        {
            SetInvalidState(false, null);
            return;
        }
        // A non-blank external message overrides both the tick and band checks until the next
        // validation call replaces it.
        if (!string.IsNullOrWhiteSpace(message)) SetInvalidState(true, message);
        else EvaluateValidation(_value);
    }

    /// <summary>
    /// Allows a tolerance of a thousandth of a tick on either side of a grid point. With tick 0.01,
    /// 13.005 % 0.01 is 0.005, which is more than eps 0.00001, and so is 0.01 - 0.005, so the value
    /// is misaligned; 13.02 leaves 0 and is aligned. Abs matters because decimal % takes the
    /// dividend's sign.
    /// </summary>
    private bool IsAlignedToTick(decimal value)
    {
        if (_minTick <= 0) return true;
        var remainder = Math.Abs(value % _minTick);
        var eps = _minTick / 1000m;
        return remainder <= eps || (_minTick - remainder) <= eps;
    }

    /// <summary>
    /// Tick alignment is checked first, so a misaligned value shows the tick message even if
    /// PriceValidator would also reject it. A null or empty validator result counts as valid.
    /// </summary>
    private void EvaluateValidation(decimal value)
    {
        if (!IsAlignedToTick(value))
        {
            SetInvalidState(true, TickInvalidTipText);
            return;
        }
        var priceError = PriceValidator?.Invoke(value);
        if (!string.IsNullOrEmpty(priceError))
        {
            SetInvalidState(true, priceError);
            return;
        }
        SetInvalidState(false, null);
    }

    private void SetInvalidState(bool invalid, string message)
    {
        // An invalid state with a blank message falls back to the tick message, and a valid state
        // stores the tick message as its resting text.
        var requestedMessage = invalid
            ? string.IsNullOrEmpty(message) ? TickInvalidTipText : message
            : null;
        var messageChanged = !string.Equals(_activeInvalidMessage, requestedMessage ?? TickInvalidTipText, StringComparison.Ordinal);
        // Returns early when neither the flag nor the message changes, so repeated calls while
        // typing do not re-open the callout or repaint the border.
        if (_isPriceInvalid == invalid && !messageChanged) return;
        _isPriceInvalid = invalid;
        _activeInvalidMessage = requestedMessage ?? TickInvalidTipText;
        // The callout text is updated before the card check so it is already correct whenever the
        // callout is shown.
        if (_validationCallout is not null)
            _validationCallout.Message = _activeInvalidMessage;
        if (_card is null) return;
        var focused = _box?.IsFocused == true;
        // Keeps the current focus colour, and ApplyCardBorder gives the red error brush priority
        // over it.
        ApplyCardBorder(focused);
        if (invalid) ShowValidationCallout();
        else HideValidationCallout();
    }

    /// <summary>Current price value. Setter clamps to Min/Max but does NOT auto-round to the tick grid.</summary>
    public decimal Value
    {
        get => _value;
        set
        {
            // Clamps but does not round, validate or raise ValueChanged. In special mode only
            // _value changes; the box shows it when ExitSpecialMode later calls SetBoxText.
            _value = Clamp(value);
            if (!_isSpecialPriceMode) SetBoxText(_value);
        }
    }

    /// <summary>Minimum tick size; +/- buttons step in increments of this value. Default 0.01.</summary>
    public decimal MinTick
    {
        get => _minTick;
        // Zero or negative input resets the tick to the 0.01 default instead of being rejected.
        // Stepping reads MinTickProvider first and overwrites this whenever the provider returns a
        // positive tick.
        set => _minTick = value > 0 ? value : 0.01m;
    }

    /// <summary>Lower bound; null means unbounded.</summary>
    public decimal? Min
    {
        // New bounds are not applied to _value here; they take effect at the next Clamp, in the
        // Value setter, typing, stepping or FinishEditing.
        get => _min;
        set => _min = value;
    }

    /// <summary>Upper bound; null means unbounded.</summary>
    public decimal? Max
    {
        get => _max;
        set => _max = value;
    }

    /// <summary>
    /// Resolves the concrete price for a special price type.
    /// Null = no reference price available.
    /// </summary>
    public Func<OrderType, decimal?> ResolveSpecialPrice { get; set; }

    /// <summary>Resolves the live 变动价位 (tick size) from the bound security/session.</summary>
    public Func<decimal?> MinTickProvider { get; set; }

    public OrderType SelectedPriceType => _selectedPriceType;

    public bool IsSpecialPriceMode => _isSpecialPriceMode;

    /// <summary>
    /// In special mode this shows the label text. Otherwise it formats _value with ValueFormat in
    /// the invariant culture; for example, 13.50m with G29 gives "13.5".
    /// </summary>
    public string DisplayText => _isSpecialPriceMode
        ? _typeLabel.Text ?? string.Empty
        : _value.ToString(ValueFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// When true, FinishEditing snaps the parsed text to the nearest tick before clamping. Stepping
    /// snaps a misaligned base regardless of this flag.
    /// </summary>
    public bool RoundToTickOnLostFocus { get; set; } = true;
    /// <summary>
    /// Decides whether FilterDecimalChars keeps a leading minus, and whether FinishEditing and
    /// ApplyStep floor negative results to zero.
    /// </summary>
    public bool AllowNegative { get; set; }
    /// <summary>
    /// Gates each path that opens the type popup: focus, tapping the text host, pressing the card
    /// and restoring from special mode.
    /// </summary>
    public bool EnableTypePopup { get; set; } = true;
    public string ValueFormat { get; set; } = "G29";

    /// <summary>
    /// Raised whenever the user changes the value (typing, +/-). Does not fire when a host calls Value = ... programmatically.
    /// </summary>
    public event Action<decimal> ValueChanged;

    /// <summary>
    /// Raised with the new type on each entry into special mode and with Limit on each exit, even
    /// when the type did not change.
    /// </summary>
    public event Action<OrderType> PriceTypeChanged;
    /// <summary>
    /// Raised from the box's GotFocus. LostEditingFocus comes from FinishEditing, and only when the
    /// edit actually ends.
    /// </summary>
    public event Action GotEditingFocus;
    public event Action LostEditingFocus;

    public static OrderType[] GetSelectablePriceTypes() => GetSelectablePriceTypes(true);

    /// <summary>
    /// Returns a fresh array either way, so callers may modify the result.
    /// </summary>
    internal static OrderType[] GetSelectablePriceTypes(bool allowMiddlePrice)
        => allowMiddlePrice ? (OrderType[])SelectablePriceTypes.Clone() : Array.FindAll(SelectablePriceTypes, (type) => type != OrderType.Middle);

    /// <summary>
    /// Market and Middle use fixed text; every other type falls back to its enum description.
    /// </summary>
    public static string GetPriceTypeDisplayText(OrderType orderType) => orderType switch
    {
        OrderType.Market => MarketOrderDisplayText,
        OrderType.Middle => "中间价",
        _ => orderType.GetEnumDescription()
    };

    /// <summary>
    /// Special mode reports the selected type with price 0 and leaves the host to resolve the real
    /// price. Manual mode reports Limit with the current value.
    /// </summary>
    public (OrderType PriceType, decimal PriceValue) GetPriceInfo()
        => _isSpecialPriceMode
            ? (_selectedPriceType, 0)
            : (OrderType.Limit, _value);

    /// <summary>
    /// Limit returns to manual entry. Other types reuse the matching popup card's name so the label
    /// matches the card, and a type with no card still enters special mode using its computed
    /// display text. With middle price disabled, Middle becomes CounterParty first.
    /// </summary>
    public void SetPriceType(OrderType orderType)
    {
        if (!_allowMiddlePrice && orderType == OrderType.Middle) orderType = OrderType.CounterParty;
        if (orderType == OrderType.Limit)
        {
            ExitSpecialMode();
            return;
        }

        foreach (var item in _typeCards)
        {
            if (item.Type != orderType) continue;
            EnterSpecialMode(item.TypeName, item.Type);
            return;
        }

        EnterSpecialMode(GetPriceTypeDisplayText(orderType), orderType);
    }

    /// <summary>
    /// Closes the type popup and keeps it from reopening on the next focus.
    /// </summary>
    public void DismissPopupAndSuppressNextFocus()
    {
        // The flag is set even if the popup is already closed, so the next focus of the box skips
        // opening it once.
        _suppressPopupOnNextFocus = true;
        if (_typePopup is not null)
            _typePopup.IsOpen = false;
    }

    public PriceInputField(
        string label = "价格",
        double cardHeight = DefaultCardHeight,
        double stepperButtonHeight = DefaultStepperButtonHeight,
        double stepperIconSize = DefaultStepperIconSize)
        : this(true, label, cardHeight, stepperButtonHeight, stepperIconSize)
    {
    }

    internal PriceInputField(
        bool allowMiddlePrice,
        string label = "价格",
        double cardHeight = DefaultCardHeight,
        double stepperButtonHeight = DefaultStepperButtonHeight,
        double stepperIconSize = DefaultStepperIconSize)
    {
        // Styles are added before the content is built so the inner text box picks them up.
        // BuildRoot creates the card before the popup because the popup is placed against _card.
        _allowMiddlePrice = allowMiddlePrice;
        _cardHeight = cardHeight;
        _stepperButtonHeight = stepperButtonHeight;
        _stepperIconSize = stepperIconSize;
        SuppressTextBoxStyles();
        Content = BuildRoot(label);
        // Owner handlers can only attach once a TopLevel exists, so hooking waits for the attach.
        // The detach handler ends any open edit and disposes the popup.
        AttachedToVisualTree += (_, _) =>
        {
            ThemeMetricAutoBinder.EnableFor(this);
            AttachOwnerPointerDismissHandler();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            DetachOwnerPointerDismissHandler();
            FinishEditing(allowPopupStayOpen: false);
            _typePopup?.Dispose();
        };
    }

    /// <summary>
    /// Releases the owner-window handlers and the price-type popup at once, for hosts that close
    /// the field's window without waiting for the visual-tree detach.
    /// </summary>
    public void Dispose()
    {
        // Unlike the detach handler, this does not call FinishEditing, so no commit or
        // LostEditingFocus happens here.
        DetachOwnerPointerDismissHandler();
        _typePopup?.Dispose();
    }

    /// <summary>
    /// Detaches first so a re-attach never leaves a second handler on an earlier TopLevel. The
    /// tunnel handler with handledEventsToo sees each press in the window even if a child marks it
    /// handled. If no TopLevel is found yet, one retry is posted at Loaded priority, and it runs
    /// only if nothing has attached in the meantime.
    /// </summary>
    private void AttachOwnerPointerDismissHandler()
    {
        DetachOwnerPointerDismissHandler();
        var top = TopLevel.GetTopLevel(this);
        if (top is not null)
        {
            _ownerTopLevel = top;
            _dismissHandlerRetryScheduled = false;
            top.AddHandler(InputElement.PointerPressedEvent, OnOwnerPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
            if (top is Window window)
            {
                _ownerWindow = window;
                window.Deactivated += OnOwnerWindowDeactivated;
            }
            return;
        }
        if (_dismissHandlerRetryScheduled) return;
        _dismissHandlerRetryScheduled = true;
        // Retry once on UI thread when the owner TopLevel is not yet available.
        Dispatcher.UIThread.Post(() =>
        {
            if (_ownerTopLevel is null) AttachOwnerPointerDismissHandler();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Each reference is cleared after it is unhooked, so further calls do nothing.
    /// </summary>
    private void DetachOwnerPointerDismissHandler()
    {
        if (_ownerWindow is not null)
        {
            _ownerWindow.Deactivated -= OnOwnerWindowDeactivated;
            _ownerWindow = null;
        }
        if (_ownerTopLevel is null) return;
        _ownerTopLevel.RemoveHandler(InputElement.PointerPressedEvent, OnOwnerPointerPressed);
        _ownerTopLevel = null;
    }

    /// <summary>
    /// Clears the popup-press flag, which the popup content's tunnel handler sets for presses that
    /// reach it. Presses are ignored unless an edit, box focus or a stepper press is active, and
    /// presses on the card or popup content never end the edit.
    /// </summary>
    private void OnOwnerPointerPressed(object sender, PointerPressedEventArgs e)
    {
        _pointerPressedInsidePopup = false;
        if (!_isEditingActive && _box?.IsFocused != true && !_isStepperPressed) return;
        if (IsVisualInside(e.Source, _card) || IsVisualInside(e.Source, _popupContent)) return;

        // Re-check after the pointer route completes so clicks on this field's card or stepper keep it active.
        Dispatcher.UIThread.Post(() =>
        {
            if (_card?.IsPointerOver == true || _spinPanel?.IsPointerOver == true) return;
            _focusSink?.Focus(NavigationMethod.Unspecified);
            FinishEditing(allowPopupStayOpen: false);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Leaves the edit open when the deactivation comes from using the popup, judged by a recorded
    /// press or the pointer over its content. Otherwise finishing is posted so it runs after the
    /// current input has been processed.
    /// </summary>
    private void OnOwnerWindowDeactivated(object sender, EventArgs e)
    {
        if (!_isEditingActive) return;
        if (_typePopup?.IsOpen == true && (_pointerPressedInsidePopup || _popupContent?.IsPointerOver == true)) return;

        Dispatcher.UIThread.Post(() => FinishEditing(allowPopupStayOpen: false), DispatcherPriority.Background);
    }

    /// <summary>
    /// allowPopupStayOpen lets a focus loss caused by clicking inside the popup keep both the popup
    /// and the edit alive; in that case the border stays focused and LostEditingFocus is not
    /// raised.
    /// </summary>
    private void FinishEditing(bool allowPopupStayOpen)
    {
        if (!_isEditingActive) return;

        var popupContent = _popupContent;
        var popupIsInteractive = allowPopupStayOpen && popupContent is not null && (popupContent.IsPointerOver || _pointerPressedInsidePopup);
        if (!popupIsInteractive && _typePopup is not null)
            _typePopup.IsOpen = false;

        ApplyCardBorder(popupIsInteractive);

        // The text is committed: a negative value becomes 0 unless allowed, then it may be snapped
        // to the tick, clamped, written back and validated, and ValueChanged fires even if the
        // number is unchanged. With tick 0.05 and Max 10, "10.12" rounds to 10.10 and then clamps
        // to 10.
        if (!_isSpecialPriceMode)
        {
            if (decimal.TryParse(_box.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                if (parsed < 0 && !AllowNegative) parsed = 0;
                if (RoundToTickOnLostFocus) parsed = RoundToTick(parsed);
                _value = Clamp(parsed);
                SetBoxText(_value);
                EvaluateValidation(_value);
                ValueChanged?.Invoke(_value);
            }
            else
            {
                // Unparseable text, such as an empty box or a lone dot, is replaced by the last
                // good value.
                SetBoxText(_value);
            }
        }

        if (!popupIsInteractive)
        {
            _isEditingActive = false;
            LostEditingFocus?.Invoke();
        }
    }

    /// <summary>
    /// Walks up the visual parents from the event source; a non-visual source or a null target
    /// counts as outside.
    /// </summary>
    private static bool IsVisualInside(object source, Control target)
    {
        if (source is not Visual sourceVisual || target is null) return false;
        for (var visual = sourceVisual; visual is not null; visual = visual.GetVisualParent())
        {
            if (ReferenceEquals(visual, target)) return true;
        }
        return false;
    }

    /// <summary>
    /// A null bound leaves that side open. If Min exceeds Max, the Max check runs last and wins.
    /// </summary>
    private decimal Clamp(decimal value)
    {
        if (_min is { } lo && value < lo) value = lo;
        if (_max is { } hi && value > hi) value = hi;
        return value;
    }

    private void SetBoxText(decimal value)
    {
        _suppressChange = true;
        _box.Text = value.ToString(ValueFormat, CultureInfo.InvariantCulture);
        _suppressChange = false;
    }

    /// <summary>
    /// Reads the live tick before stepping, so a host's provider takes precedence over a MinTick
    /// set earlier.
    /// </summary>
    private void StepUp()
    {
        RefreshMinTickFromProvider();
        ApplyStep(_minTick);
    }

    private void StepDown()
    {
        RefreshMinTickFromProvider();
        ApplyStep(-_minTick);
    }

    /// <summary>
    /// In special mode a step turns the reference price into a manual limit: the price is resolved,
    /// snapped to the grid and moved one tick, and special mode exits without reopening the popup.
    /// If no price resolves, nothing happens and the mode stays.
    /// </summary>
    private void ApplyStep(decimal delta)
    {
        if (_isSpecialPriceMode)
        {
            var specialValue = ResolveSpecialPrice?.Invoke(_selectedPriceType);
            if (specialValue.HasValue)
            {
                // Round a non-aligned reference price onto the tick grid before stepping.
                var baseValue = IsAlignedToTick(specialValue.Value) ? specialValue.Value : RoundToTick(specialValue.Value);
                _value = Clamp(baseValue + delta);
                _suppressPopupOnNextFocus = true;
                ExitSpecialMode();
                ValueChanged?.Invoke(_value);
            }
            return;
        }

        decimal baseValueForStep;
        // The base comes from the current text when it parses, otherwise from _value. With tick
        // 0.01, text 13.005 is 1300.5 ticks, which to-even rounding makes 1300, so 13.00; one step
        // up then gives 13.01.
        if (decimal.TryParse(_box.Text, NumberStyles.Any, CultureInfo.InvariantCulture, out var current))
            baseValueForStep = current;
        else
            baseValueForStep = _value;

        // Manual value is normalized to grid first, then stepped one tick. Stepping off a non-tick
        // value (e.g. 13.005) would otherwise produce another non-tick (13.006).
        baseValueForStep = IsAlignedToTick(baseValueForStep) ? baseValueForStep : RoundToTick(baseValueForStep);
        var stepped = baseValueForStep + delta;
        // The floor to zero comes before Clamp, so a positive Min still lifts the result
        // afterwards.
        if (stepped < 0 && !AllowNegative) stepped = 0;
        _value = Clamp(stepped);
        SetBoxText(_value);
        EvaluateValidation(_value);
        ValueChanged?.Invoke(_value);
    }

    /// <summary>
    /// A null or non-positive provider result keeps the current tick.
    /// </summary>
    private void RefreshMinTickFromProvider()
    {
        var minTick = MinTickProvider?.Invoke();
        if (minTick is > 0) _minTick = minTick.Value;
    }

    /// <summary>
    /// Hides the box and shows the type name in its place. Validation is cleared because a
    /// reference price has no value to check. _value is left as it is, so exiting shows the last
    /// manual price again.
    /// </summary>
    private void EnterSpecialMode(string typeName, OrderType type)
    {
        _selectedPriceType = type;
        _isSpecialPriceMode = true;
        _typeLabel.Text = typeName;
        _typeLabel.IsVisible = true;
        _box.IsVisible = false;
        UpdateTypeSelectionVisual();
        SetInvalidState(false, null);
        PriceTypeChanged?.Invoke(type);
    }

    /// <summary>
    /// Shows the box again with _value and re-validates it, since errors were cleared on entry. A
    /// caller that wants a reference price as the new limit must set _value before calling.
    /// </summary>
    private void ExitSpecialMode()
    {
        _isSpecialPriceMode = false;
        _selectedPriceType = OrderType.Limit;
        _typeLabel.IsVisible = false;
        _box.IsVisible = true;
        UpdateTypeSelectionVisual();
        SetBoxText(_value);
        EvaluateValidation(_value);
        PriceTypeChanged?.Invoke(OrderType.Limit);
    }

    /// <summary>
    /// Turns the special label back into an editable limit price: the resolved reference price
    /// becomes _value (clamped but not rounded), or the previous value stays if none resolves.
    /// </summary>
    private void RestoreSpecialPriceToLimitMode(bool openTypePopupAfterRestore = false)
    {
        if (!_isSpecialPriceMode) return;

        var limitValue = ResolveSpecialPrice?.Invoke(_selectedPriceType);
        if (limitValue.HasValue) _value = Clamp(limitValue.Value);
        _suppressPopupOnNextFocus = true;
        ExitSpecialMode();
        ValueChanged?.Invoke(_value);

        // Focus is posted at Input priority so the newly visible box can take it, and the caret
        // goes to the end. The suppress flag stops this focus from opening the popup, which is
        // then opened explicitly when requested.
        Dispatcher.UIThread.Post(() =>
        {
            _box.Focus(NavigationMethod.Unspecified);
            _box.CaretIndex = _box.Text?.Length ?? 0;
            if (openTypePopupAfterRestore && EnableTypePopup)
                OpenTypePopup();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The popup's Closed handler resets the press flag, recomputes stepper visibility, and drops
    /// the focused border only if the box has lost focus.
    /// </summary>
    private Grid BuildRoot(string label)
    {
        _card = BuildCard(label);
        _typePopup = BuildTypePopup();
        _typePopup.Closed += (_, _) =>
        {
            _pointerPressedInsidePopup = false;
            RefreshSpinPanelVisibility();
            if (_box?.IsFocused != true) ApplyCardBorder(focused: false);
        };
        _validationCallout = new GalvaRiaValidationCallout
        {
            PlacementTarget = _card,
            Message = _activeInvalidMessage
        };

        // All three children share one grid cell, with the zero-size focus sink placed beneath the
        // card.
        var root = new FxGrid();
        _focusSink = BuildFocusSink();
        root.Children.Add(_focusSink);
        root.Children.Add(_card);
        root.Children.Add(_validationCallout);
        return root;
    }

    /// <summary>
    /// Zero-size, invisible and not hit-testable, but focusable, so the owner pointer handler can
    /// take keyboard focus off the box without focusing anything visible.
    /// </summary>
    private static Control BuildFocusSink() => new Border
    {
        Width = 0,
        Height = 0,
        Opacity = 0,
        IsHitTestVisible = false,
        Focusable = true
    };

    /// <summary>
    /// Lays out four columns: label, gap, the text host and the auto-sized stepper; the label and
    /// gap collapse to zero width when there is no label. On theme changes the gap width is
    /// evaluated again and the border is re-applied using the current focus.
    /// </summary>
    private Border BuildCard(string label)
    {
        var hasInnerLabel = !string.IsNullOrEmpty(label);
        var card = new FxBorder
        {
            Height = _cardHeight
        };
        GalvaRiaAutomation.SetControl(card, BuildAutomationName(label, "价格输入框"), "输入下单价格，支持价格类型弹层和步进调整", AutomationControlType.Edit);
        card.SetBackgroundKey(_normalBackgroundBrushKey);
        card.PreserveComponentProperty(Border.BorderBrushProperty);
        card.BindThemeTokens(() => ApplyCardBorder(_box?.IsFocused == true));
        card.SetBorderThicknessMetric(ComponentMetricKeys.BorderSm);
        card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        card.Padding = new Thickness(8, 0);

        var row = new FxGrid();
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(hasInnerLabel ? FieldLabelWidth : 0)));           // 0: label
        row.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(hasInnerLabel ? ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginLg) : 0))); // 1: gap
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star) { MinWidth = 0 });              // 2: text
        row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));                               // 3: stepper button column
        row.BindThemeTokens(() => row.ColumnDefinitions[1].Width = new GridLength(hasInnerLabel ? ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginLg) : 0), ComponentMetricKeys.MarginLg);

        var labelText = new FxTextBlock { Text = label };
        labelText.IsVisible = hasInnerLabel;
        labelText.FontWeight = FontWeight.Normal;
        labelText.VerticalAlignment = VerticalAlignment.Center;
        labelText.SetForegroundKey("TextSecondaryBrush");
        labelText.SetFontSizeKey(FontKeys.Smaller);
        Grid.SetColumn(labelText, 0);

        var textHost = new FxGrid { Background = Brushes.Transparent };
        _typeLabel = new FxTextBlock
        {
            FontWeight = FontWeight.Normal,
            VerticalAlignment = VerticalAlignment.Center,
            IsVisible = false
        };
        _typeLabel.SetForegroundKey("Brush.TextPrimary");
        _typeLabel.SetFontSizeKey(FontKeys.Smaller);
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
            TextAlignment = TextAlignment.Left
        };
        _box.SetForegroundKey("Brush.TextPrimary");
        _box.SetFontSizeKey(FontKeys.Smaller);
        _box.Bind(TextBox.CaretBrushProperty, new DynamicResourceExtension("PrimaryBrush"));
        GalvaRiaAutomation.SetControl(_box, BuildAutomationName(label, "价格输入"), "输入下单价格", AutomationControlType.Edit);
        // Input methods are turned off for the box, which only keeps decimal characters anyway.
        InputMethod.SetIsInputMethodEnabled(_box, false);
        // Each focus starts an edit. The one-shot suppress flag is consumed here, so a focus moved
        // by code skips the popup once.
        _box.GotFocus += (_, _) =>
        {
            _isEditingActive = true;
            ApplyCardBorder(focused: true);
            SetSpinPanelVisible(true);
            if (_suppressPopupOnNextFocus)
                _suppressPopupOnNextFocus = false;
            else if (EnableTypePopup)
                OpenTypePopup();
            GotEditingFocus?.Invoke();
        };
        // Decided at Background priority, after the focus change settles. If the stepper is held
        // with the pointer over the card or stepper, or the popup is open while the pointer is
        // over them, the edit stays open with a focused border; otherwise FinishEditing runs and
        // may keep the popup if it is being clicked.
        _box.LostFocus += (_, _) => Dispatcher.UIThread.InvokeAsync(() =>
        {
            var stepperOwnsFocus = _spinPanel?.IsPointerOver == true
                || _card?.IsPointerOver == true;
            var popupOwnsFocus = _typePopup?.IsOpen == true && stepperOwnsFocus;
            if ((_isStepperPressed && stepperOwnsFocus) || popupOwnsFocus)
            {
                ApplyCardBorder(focused: true);
                SetSpinPanelVisible(true);
            }
            else
            {
                FinishEditing(allowPopupStayOpen: true);
            }
        }, DispatcherPriority.Background);
        // In special mode, a user text change while the box is visible returns to manual mode
        // first. The text is then filtered and, if characters were dropped, written back with the
        // caret kept in range.
        _box.TextChanged += (_, _) =>
        {
            if (_suppressChange) return;
            if (_isSpecialPriceMode)
            {
                if (!_box.IsVisible) return;
                ExitSpecialMode();
            }
            var filtered = FilterDecimalChars(_box.Text ?? string.Empty);
            if (filtered != (_box.Text ?? string.Empty))
            {
                _suppressChange = true;
                var caret = _box.CaretIndex;
                _box.Text = filtered;
                _box.CaretIndex = Math.Min(caret, filtered.Length);
                _suppressChange = false;
            }
            // A parsed value is clamped but not rounded, and ValueChanged fires on each keystroke.
            // Text such as "" or "." does not parse and leaves _value unchanged.
            if (decimal.TryParse(filtered, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed))
            {
                _value = Clamp(parsed);
                ValueChanged?.Invoke(_value);
                // Validate while typing so the callout surfaces as soon as the value becomes invalid.
                EvaluateValidation(_value);
            }
        };
        // Up and Down step by one tick and Escape only closes the popup; marking these keys
        // handled keeps the box from processing them itself.
        _box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Up)
            {
                StepUp();
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                StepDown();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _typePopup.IsOpen = false;
                e.Handled = true;
            }
        };
        textHost.Children.Add(_box);
        textHost.Children.Add(_typeLabel);
        Grid.SetColumn(textHost, 2);

        // In special mode a tap on the label restores a limit price and reopens the popup.
        // Otherwise the popup opens and focus is posted at Input priority so it lands after the
        // tap is done.
        textHost.Tapped += (_, e) =>
        {
            if (_isSpecialPriceMode)
            {
                RestoreSpecialPriceToLimitMode(openTypePopupAfterRestore: true);
                e.Handled = true;
                return;
            }
            if (EnableTypePopup)
                OpenTypePopup();
            Dispatcher.UIThread.Post(() =>
            {
                _box.Focus(NavigationMethod.Unspecified);
            }, DispatcherPriority.Input);
            e.Handled = true;
        };

        // The wheel steps only while the field is engaged (box focused, pointer over the stepper,
        // or stepper held), so scrolling over an idle field passes through to its parents.
        card.PointerWheelChanged += (_, e) =>
        {
            if (_box?.IsFocused != true && _spinPanel?.IsPointerOver != true && !_isStepperPressed) return;
            if (e.Delta.Y > 0) StepUp(); else if (e.Delta.Y < 0) StepDown();
            e.Handled = true;
        };
        // Tunnel routing with handledEventsToo lets the card see presses even when the inner text
        // box handles them.
        card.AddHandler(InputElement.PointerPressedEvent, OnCardPointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        card.PointerEntered += (_, _) =>
        {
            card.Background = Themes.Brushes["Brush.SurfaceHover"];
            SetSpinPanelVisible(true);
        };
        card.PointerExited += (_, _) =>
        {
            card.SetBackgroundKey(_normalBackgroundBrushKey);
            RefreshSpinPanelVisibility();
        };

        _spinPanel = BuildSpinPanel();
        // The stepper is hidden by opacity and hit testing rather than IsVisible, so its auto
        // column keeps its width and the text does not shift.
        SetSpinPanelVisible(false);
        Grid.SetColumn(_spinPanel, 3);

        row.Children.Add(labelText);
        row.Children.Add(textHost);
        row.Children.Add(_spinPanel);
        card.Child = row;

        return card;
    }

    /// <summary>
    /// Presses on the stepper, or in special mode, are left to other handlers; in special mode the
    /// text host's Tapped does the work. Opening is posted and checked again, so a press that ends
    /// in a mode change or with the pointer off the card does not open the popup.
    /// </summary>
    private void OnCardPointerPressed(object sender, PointerPressedEventArgs e)
    {
        if (!EnableTypePopup || IsVisualInside(e.Source, _spinPanel)) return;
        if (_isSpecialPriceMode) return;

        Dispatcher.UIThread.Post(() =>
        {
            if (_isSpecialPriceMode || !EnableTypePopup) return;
            if (_card?.IsPointerOver != true) return;
            OpenTypePopup();
        }, DispatcherPriority.Input);
    }

    /// <summary>
    /// The error brush takes priority: an invalid price keeps the red border whether or not the
    /// field is focused.
    /// </summary>
    private void ApplyCardBorder(bool focused)
    {
        if (_card is null) return;
        _card.BorderBrush = _isPriceInvalid
            ? Themes.Brushes["Brush.StatusError100"]
            : focused
                ? Themes.Brushes["PrimaryBrush"]
                : Themes.Brushes["BorderBrush"];
    }

    private void ShowValidationCallout()
    {
        if (_validationCallout is null) return;
        _validationCallout.IsOpen = true;
    }

    private void HideValidationCallout()
    {
        if (_validationCallout is null) return;
        _validationCallout.IsOpen = false;
    }

    /// <summary>
    /// Cards and dividers alternate in one grid. Cards get star columns so they share the width,
    /// and dividers get auto columns between them, giving 2n-1 columns for n types. Each card
    /// captures its type and name, and its hover colours skip the selected card so the brand
    /// background stays. Tapping a card enters special mode and closes the popup.
    /// </summary>
    private NonActivatingPopupHost BuildTypePopup()
    {
        var priceTypes = _allowMiddlePrice ? SpecialPriceTypes : SpecialPriceTypesWithoutMiddle;
        var items = new (OrderType Type, string Name)[priceTypes.Length];
        for (var i = 0; i < priceTypes.Length; i++)
        {
            var type = priceTypes[i];
            items[i] = (type, GetPriceTypeDisplayText(type));
        }
        var row = new FxGrid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        row.SetColumnSpacingMetric(ComponentMetricKeys.PaddingSm);
        for (var i = 0; i < items.Length; i++)
        {
            var (type, name) = items[i];
            row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            var card = BuildTypePopupCard(name);
            card.PointerEntered += (_, _) =>
            {
                if (_selectedPriceType != type) card.Background = Themes.Brushes["Brush.SurfaceHover"];
            };
            card.PointerExited += (_, _) =>
            {
                if (_selectedPriceType != type) card.Background = Themes.Brushes["Brush.SurfaceTertiary"];
            };
            card.Tapped += (_, _) =>
            {
                EnterSpecialMode(name, type);
                _pointerPressedInsidePopup = false;
                _typePopup.IsOpen = false;
            };
            Grid.SetColumn(card, row.ColumnDefinitions.Count - 1);
            row.Children.Add(card);
            _typeCards.Add((card, type, name));

            if (i < items.Length - 1)
            {
                row.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                var divider = BuildTypePopupDivider();
                Grid.SetColumn(divider, row.ColumnDefinitions.Count - 1);
                row.Children.Add(divider);
            }
        }

        _popupContent = new FxBorder
        {
            Child = row
        };
        // Records that a press reached the popup, so owner-window deactivation and FinishEditing
        // keep the edit open.
        _popupContent.AddHandler(InputElement.PointerPressedEvent, (_, _) => _pointerPressedInsidePopup = true, RoutingStrategies.Tunnel, handledEventsToo: true);
        _popupContent.SetPaddingMetrics(ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingLg, ComponentMetricKeys.PaddingSm);
        _popupContent.SetBackgroundKey("Brush.SurfaceTertiary");
        _popupContent.SetBorderBrushKey("Brush.Border04");
        _popupContent.BorderThickness = new Thickness(1);
        _popupContent.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
        // Placed 4 units below the card and matched to its width.
        return new NonActivatingPopupHost
        {
            PlacementTarget = _card,
            Child = _popupContent,
            MatchPlacementTargetWidth = true,
            MinWidth = TypePopupMinWidth,
            HorizontalOffset = 0,
            VerticalOffset = 4
        };
    }

    /// <summary>
    /// Builds one fixed-height, hand-cursor card with its title centred, used for each price type
    /// in the popup.
    /// </summary>
    private static Border BuildTypePopupCard(string title)
    {
        var label = new FxTextBlock
        {
            Text = title,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        label.SetForegroundKey("Brush.TextPrimary");
        label.SetFontSizeKey(FontKeys.Smaller);

        var border = new FxBorder
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = label,
            Height = TypePopupCardHeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        border.SetBackgroundKey("Brush.SurfaceTertiary");
        border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusXs);
        border.SetPaddingMetrics(
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingNone,
            ComponentMetricKeys.PaddingSm);
        return border;
    }

    /// <summary>
    /// The divider width follows the small border metric and is evaluated again on theme changes.
    /// </summary>
    private static Border BuildTypePopupDivider()
    {
        var divider = new FxBorder
        {
            Height = TypePopupDividerHeight,
            VerticalAlignment = VerticalAlignment.Center
        };
        divider.BindThemeTokens(() => divider.Width = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.BorderSm));
        divider.SetBackgroundKey("Brush.Divider08");
        return divider;
    }

    /// <summary>
    /// Refreshes the highlight and the width before opening, since the selection and the card's
    /// size may have changed while the popup was closed.
    /// </summary>
    private void OpenTypePopup()
    {
        _pointerPressedInsidePopup = false;
        UpdateTypeSelectionVisual();
        UpdateTypePopupWidth();
        SetSpinPanelVisible(true);
        _typePopup.IsOpen = true;
    }

    private void UpdateTypePopupWidth()
    {
        if (_popupContent is null || _card is null) return;
        // Uses the card's last laid-out width, so before the first layout the minimum width
        // applies.
        _popupContent.Width = Math.Max(TypePopupMinWidth, _card.Bounds.Width);
    }

    private void UpdateTypeSelectionVisual()
    {
        foreach (var item in _typeCards)
        {
            // Only special mode highlights a card; in manual mode every card shows the base
            // surface.
            var selected = _isSpecialPriceMode && _selectedPriceType == item.Type;
            item.Card.Background = selected
                ? Themes.Brushes["Brush.SurfaceBrand"]
                : Themes.Brushes["Brush.SurfaceTertiary"];
        }
    }

    /// <summary>
    /// Keeps a leading minus only when negatives are allowed, keeps the first dot, and keeps at
    /// most eight digits counted across both sides of the dot. Everything else is dropped,
    /// including later dots and minus signs. For example, "12a.3.45" becomes "12.345" and
    /// "123456789" becomes "12345678".
    /// </summary>
    private string FilterDecimalChars(string text)
    {
        var sb = new StringBuilder(text.Length);
        var hasDot = false;
        var digits = 0;
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '-' && i == 0)
            {
                if (AllowNegative) sb.Append(c);
            }
            else if (c == '.' && !hasDot)
            {
                sb.Append(c);
                hasDot = true;
            }
            else if (char.IsDigit(c) && digits < 8)
            {
                sb.Append(c);
                digits++;
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Rounds the tick count with Math.Round's default to-even midpoint rule. With tick 0.05, 10.12
    /// is 202.4 ticks and gives 10.10; 10.125 is 202.5 ticks and also gives 10.10.
    /// </summary>
    private decimal RoundToTick(decimal price)
    {
        if (_minTick <= 0) return price;
        return Math.Round(price / _minTick) * _minTick;
    }

    /// <summary>
    /// SpinPressed marks the stepper held and pulls focus into the box without the popup, so the
    /// lost-focus check keeps the edit alive. SpinReleased is posted: it refocuses the box if the
    /// pointer is still over the field and then clears the held flag. SpinInvoked performs the
    /// actual step.
    /// </summary>
    private TradeSpinButtonPair BuildSpinPanel()
    {
        var pair = new TradeSpinButtonPair(StepperButtonWidth, _stepperButtonHeight, _stepperIconSize)
        {
            Margin = new Thickness(0, 0, StepperRightOffset, 0)
        };
        GalvaRiaAutomation.SetControl(pair, "价格步进器", "按最小变动价位调整下单价格", AutomationControlType.Spinner);
        pair.SpinPressed = _ =>
        {
            _isStepperPressed = true;
            _suppressPopupOnNextFocus = true;
            _box.Focus(NavigationMethod.Unspecified);
            SetSpinPanelVisible(true);
            ApplyCardBorder(focused: true);
        };
        pair.SpinReleased = _ => Dispatcher.UIThread.Post(() =>
        {
            var keepFocusInEditor = _spinPanel?.IsPointerOver == true || _card?.IsPointerOver == true;
            if (keepFocusInEditor)
            {
                _suppressPopupOnNextFocus = true;
                _box.Focus(NavigationMethod.Unspecified);
                SetSpinPanelVisible(true);
            }
            _isStepperPressed = false;
        }, DispatcherPriority.Background);
        pair.SpinInvoked = isUp =>
        {
            if (isUp) StepUp();
            else StepDown();
        };
        return pair;
    }

    /// <summary>
    /// Without a label only the suffix is used; otherwise the label is prefixed directly, with no
    /// separator.
    /// </summary>
    private static string BuildAutomationName(string label, string suffix) =>
        string.IsNullOrWhiteSpace(label) ? suffix : $"{label}{suffix}";

    private void SetSpinPanelVisible(bool visible)
    {
        if (_spinPanel is null) return;
        _spinPanel.Opacity = visible ? 1 : 0;
        _spinPanel.IsHitTestVisible = visible;
    }

    /// <summary>
    /// Posted at Background priority so pointer-over and popup state have settled before the choice
    /// is made.
    /// </summary>
    private void RefreshSpinPanelVisibility()
    {
        Dispatcher.UIThread.Post(() => SetSpinPanelVisible(ShouldShowSpinPanel()), DispatcherPriority.Background);
    }

    /// <summary>
    /// Any one of these keeps the stepper shown: box focus, hover over the card or the stepper, or
    /// an open popup.
    /// </summary>
    private bool ShouldShowSpinPanel()
    {
        return _box?.IsFocused == true
            || _card?.IsPointerOver == true
            || _spinPanel?.IsPointerOver == true
            || _typePopup?.IsOpen == true;
    }

    /// <summary>
    /// Builds a 7 by 4 canvas holding a filled triangle, with its apex at the top for an up arrow
    /// and at the bottom otherwise, filled from the given brush key.
    /// </summary>
    private static Canvas BuildArrow(bool pointUp, string brushKey)
    {
        var host = new FxCanvas { Width = 7, Height = 4 };
        var path = "M 3.5,0 L 7,4 L 0,4 Z";
        path = pointUp ? path : "M 0,0 L 7,0 L 3.5,4 Z";
        var arrow = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(path) };
        arrow.BindFillBrush(brushKey);
        host.Children.Add(arrow);
        return host;
    }

    /// <summary>
    /// Styles on this control clear the text box's own background, border and padding. For the base
    /// state and each listed pseudo-class, they also target the template's PART_BorderElement so
    /// hover and focus draw no frame; the card supplies the visible frame instead.
    /// </summary>
    private void SuppressTextBoxStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBox>())
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0, 2)),
                new Setter(TemplatedControl.ForegroundProperty, Themes.Brushes["Brush.TextPrimary"]),
                new Setter(Layoutable.MinHeightProperty, 0.0)
            }
        });
        foreach (var selectorClass in new[] { "", ":pointerover", ":focus", ":default", ":default:pointerover", ":default:focus", ":size-md", ":size-sm" })
        {
            var captured = selectorClass;
            Styles.Add(new Style(x =>
            {
                var selector = x.OfType<TextBox>();
                if (!string.IsNullOrEmpty(captured)) selector = selector.Class(captured);
                return selector.Template().OfType<Border>().Name("PART_BorderElement");
            })
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, Brushes.Transparent),
                    new Setter(Border.BorderBrushProperty, Brushes.Transparent),
                    new Setter(Border.BorderThicknessProperty, new Thickness(0))
                }
            });
        }
    }

}
