/*
 * Builds a condition-order form in code, fills it from saved condition-order settings and, when
 * given, an existing order, then turns the user's choices into a condition command for the order
 * service. A quote subscription keyed by the quote service's InstanceID feeds the header prices,
 * seeds the trigger price once per contract and supplies price and volume to the attached stop
 * editor. Switching contracts unsubscribes, resets price precision and resubscribes. Control
 * events funnel into UpdateSummary and a few state methods that keep visibility and enablement
 * consistent. Submission validates volume, price protection, the condition and attached stops,
 * asks for confirmation when a price condition is already met, then creates, modifies or
 * reactivates the order, saves defaults, closes and runs host callbacks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.Trade.StopOrders;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.Trade;
using GalvaRia.UI;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.Trade.ConditionOrders;

/// <summary>
/// 条件单新建/修改/激活窗口：触发条件、委托内容、附加止盈止损纵向排列，底部为摘要与提交按钮。
/// 合约、价格、手数等复用 TradeControl 里已有的标准组件。
/// </summary>
public sealed class ConditionOrderEditWindow : GalvaRiaWindow
{
    /// <summary>
    /// These three boundaries are read only by ValidateTriggerTime. After 18:00, a trigger before
    /// 16:00 counts as the next day. Up to 16:00, a trigger at or after 21:00 cannot fire on the
    /// current trading day.
    /// </summary>
    private static readonly TimeSpan DaySessionCutoff = new(16, 0, 0);
    private static readonly TimeSpan NightSessionBoundary = new(18, 0, 0);
    private static readonly TimeSpan NightSessionOpen = new(21, 0, 0);
    /// <summary>
    /// The contract search field is limited to the same set, and ResolveSupportedContract maps any
    /// other product class to Code_F.BadValue.
    /// </summary>
    private static readonly ProductClass[] SupportedProductClasses = [ProductClass.Futures, ProductClass.Option];

    private const double EditWindowWidth = 600;
    private const double EditWindowHeight = 611;
    /// <summary>
    /// Shared by the volume stepper's Maximum and ValidateVolume. The stepper does not clamp on
    /// commit, so over-range text is reported by ValidateVolume at submit time.
    /// </summary>
    private const int MaxVolume = 99999;
    /// <summary>
    /// Upper bound for the price protection stepper, for ValidatePriceProtection and for the clamp
    /// in SaveDefaults.
    /// </summary>
    private const int MaxPriceProtectionTicks = 999;
    /// <summary>
    /// Five digits is exactly enough to type MaxVolume (99999).
    /// </summary>
    private const int MaxVolumeInputDigits = 5;
    private const int MaxPriceProtectionInputDigits = 3;
    /// <summary>
    /// These indices follow the item order "≤", "≥" used by both the price compare combo and the
    /// time-price compare combo.
    /// </summary>
    private const int CompareIndexLessOrEqual = 0;
    private const int CompareIndexGreaterOrEqual = 1;
    private const double ConditionWidthContract = 170;
    private const double ConditionWidthCompare = 72;
    private const double ConditionWidthTriggerPrice = 130;
    private const double ConditionWidthSideCombo = 72;
    private const double ConditionWidthOrderPrice = 130;
    private const double ConditionOrderPriceStepperButtonHeight = 12;
    /// <summary>
    /// Besides sizing the stepper icons, this value is reused as the left and right margin of the
    /// contract row and the risk tip.
    /// </summary>
    private const double ConditionOrderPriceStepperIconSize = 16;
    private const double ConditionWidthCount = 70;
    private const double ConditionWidthStopCombo = 140;
    private const double ConditionWidthExpireCombo = 120;
    private const double ConditionWidthTriggerTime = 130;

    /// <summary>
    /// May be null; BuildCommand then refuses to submit, and RefreshReverseAvailability disables
    /// the reverse offset.
    /// </summary>
    private readonly BrokerAccount? _account;
    /// <summary>
    /// The contract passed in, already narrowed by ResolveSupportedContract. It only decides the
    /// initial contract field content; later picks update _currentCode instead.
    /// </summary>
    private readonly Code_F _code;
    /// <summary>
    /// Non-null means edit or reactivation. It locks the contract field, stops trigger price
    /// seeding from quotes, and selects the modification path in SubmitAsync unless reactivating.
    /// </summary>
    private readonly CondiOrderInfo? _existing;
    /// <summary>
    /// True only when an existing order was also supplied. Reactivation submits through the create
    /// calls, not the modify calls.
    /// </summary>
    private readonly bool _reactivating;
    /// <summary>
    /// Key for both QuoteRequestSub and QuoteRequestUnSub. It is 0 when no quote service is
    /// registered.
    /// </summary>
    private readonly int _quoteRequestId;
    private readonly ITradeQuoteService? _quoteService;
    private const double FooterButtonWidth = 112;
    private const double TipHangingIndent = 34;

    // ── 合约 / 触发类型控件 ───────────────────────────────────────────────────
    private ContractSearchField _contractField = null!;
    private SegmentedSelector _conditionTypeSelector = null!;
    private StackPanel _priceConditionPanel = null!;
    private StackPanel _timeConditionPanel = null!;
    private StackPanel _priceProtectionRow = null!;
    private StackPanel _timePriceRow = null!;
    private Control _openTradeSlot = null!;
    private Control _priceProtectionSlot = null!;
    private Control _timePriceSlot = null!;
    private StackPanel _summaryHost = null!;
    private FxComboBox _compareCombo = null!;
    private FxNumericStepper _triggerPriceInput = null!;
    /// <summary>
    /// These indices match the order in which BuildOrderActionRow adds the open, close and reverse
    /// items to _offsetCombo.
    /// </summary>
    private const int OffsetIndexOpen = 0;
    private const int OffsetIndexClose = 1;
    private const int OffsetIndexReverse = 2;
    private ConditionTriggerTimeInput _triggerTimeInput = null!;
    private FxSwitch _openTradeSwitch = null!;
    private FxSwitch _timePriceCheck = null!;
    private FxComboBox _timePriceCompareCombo = null!;
    private FxNumericStepper _timePriceInput = null!;

    // ── 委托内容控件 ──────────────────────────────────────────────────────────
    private FxComboBox _sideCombo = null!;
    private FxComboBox _offsetCombo = null!;
    /// <summary>
    /// Kept so RefreshReverseAvailability can enable or disable the reverse item without rebuilding
    /// the combo.
    /// </summary>
    private FxComboBoxItem _reverseOffsetItem = null!;
    private Control _attachedStopSection = null!;
    private readonly IConditionSwitchService? _conditionSwitchService;
    private PriceInputField _orderPriceField = null!;
    private FxNumericStepper _volumeInput = null!;
    private FxSwitch _priceProtectionCheck = null!;
    private FxNumericStepper _priceProtectionInput = null!;
    private FxComboBox _validPeriodCombo = null!;
    /// <summary>
    /// Created in BuildAttachedStopSection, the last form section built. Callers such as
    /// RefreshAttachedStopEstimateContext and ApplyPricePrecision check it for null.
    /// </summary>
    private AttachedStopEditor? _attachedStopEditor;

    /// <summary>
    /// The contract that is quoted, shown in the summary and submitted. It starts as _code and is
    /// replaced in OnContractSelected.
    /// </summary>
    private Code_F _currentCode;
    /// <summary>
    /// Latest quote for _currentCode. It is read by the click-to-fill header values and the
    /// attached stop estimate, and cleared on a contract switch.
    /// </summary>
    private QuoteInfo? _lastQuote;
    /// <summary>
    /// Cached Lots value of the current contract. Zero means not yet resolved; it is reset on a
    /// contract switch so the next estimate refresh looks it up again.
    /// </summary>
    private double _attachedEstimateContractLots;
    /// <summary>
    /// Makes only the first valid quote after opening, or after a contract switch, overwrite the
    /// trigger and time-price inputs.
    /// </summary>
    private bool _triggerPriceSeeded;
    private FxTextBlock _lastPriceText = null!;
    private FxTextBlock _changeRateText = null!;
    private FxTextBlock _upperLimitText = null!;
    private FxTextBlock _lowerLimitText = null!;
    private FxButton _submitButton = null!;
    /// <summary>
    /// Re-entry guard so a second click during the awaited submit does nothing.
    /// </summary>
    private bool _submitting;

    /// <summary>
    /// 提交成功并关闭窗口后的宿主刷新钩子。
    /// </summary>
    public event Func<Task>? SubmittedAsync;

    /// <summary>
    /// 条件单只支持期货和期权，其余合约按无效合约处理。
    /// </summary>
    private static Code_F ResolveSupportedContract(Code_F code)
    {
        // Null and bad codes both become BadValue, so the rest of the window can test IsBad
        // instead of null.
        if (code is null || code.IsBad)
        {
            return Code_F.BadValue;
        }

        // Array.IndexOf gives -1 for classes outside the supported set, so an unsupported contract
        // opens the window with an empty contract field.
        return Array.IndexOf(SupportedProductClasses, code.ProductClass) < 0
            ? Code_F.BadValue
            : code;
    }

    /// <summary>
    /// The title follows three modes. Reactivate only counts when an existing order is supplied;
    /// otherwise the existence of an order chooses modify over create.
    /// </summary>
    public ConditionOrderEditWindow(BrokerAccount? account, Code_F code, CondiOrderInfo? existing = null, bool reactivate = false)
        : base(reactivate && existing != null ? "激活条件单" : existing == null ? "新建条件单" : "修改条件单",
               width: EditWindowWidth,
               height: EditWindowHeight)
    {
        _account = account;
        // Both fields start from the narrowed contract, so a rejected contract leaves _currentCode
        // bad and the quote feed, summary and submission stay idle until the user picks one.
        _code = ResolveSupportedContract(code);
        _currentCode = _code;
        _existing = existing;
        _reactivating = reactivate && existing != null;
        // Both services are optional, and every later use checks for null, so the window still
        // opens without quotes or reverse support.
        _quoteService = ServiceLocator.TryGetService<ITradeQuoteService>();
        _conditionSwitchService = ServiceLocator.TryGetService<IConditionSwitchService>();
        _quoteRequestId = _quoteService?.InstanceID ?? 0;

        ShowMinimizeButton = false;
        ShowMaximizeButton = false;
        SetWindowBackgroundKey("Brush.SurfaceSecondary");

        SetWindowShadowMetrics("ShadowLgColor", ComponentMetricKeys.ShadowLgOffsetY, ComponentMetricKeys.ShadowLgBlur);

        // BuildContent creates every control that ApplyDefaults and UpdateSummary touch.
        // ApplyDefaults runs before the first summary so that the summary reflects loaded settings
        // and the existing order.
        WindowContent = BuildContent();
        ApplyDefaults();
        UpdateSummary();

        if (_quoteService != null)
        {
            // The same handler also serves as the per-subscription callback in StartQuoteFeed.
            // OnQuotePushed filters by symbol, so pushes for other contracts are ignored.
            _quoteService.ReadyDataed += OnQuotePushed;
        }

        StartQuoteFeed();
        // Undoes the constructor's wiring when the window closes: detaches the push handler,
        // unsubscribes this request id and disposes the contract field.
        Closed += (_, _) =>
        {
            if (_quoteService != null)
            {
                _quoteService.ReadyDataed -= OnQuotePushed;
            }
            StopQuoteFeed();
            _contractField?.Dispose();
        };
    }

    /// <summary>
    /// Shows a cached quote immediately when the service already has one, then subscribes for
    /// pushes. With no service or a bad contract the header keeps its "--" placeholders.
    /// </summary>
    private void StartQuoteFeed()
    {
        if (_quoteService == null || _currentCode.IsBad)
        {
            return;
        }

        if (_quoteService.GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out var quote))
        {
            UpdateQuoteSummary(quote!);
        }

        _quoteService.QuoteRequestSub(_quoteRequestId, [_currentCode], OnQuotePushed);
    }

    /// <summary>
    /// Unsubscribe failures are logged and swallowed, so contract switching and window closing
    /// continue.
    /// </summary>
    private void StopQuoteFeed()
    {
        try
        {
            _quoteService?.QuoteRequestUnSub(_quoteRequestId);
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ConditionOrderEditWindow] 行情退订失败：" + ex);
        }
    }

    /// <summary>
    /// The symbol is checked before posting, to avoid queuing irrelevant pushes, and again on the
    /// UI thread, because the contract may change between the push and the dispatch.
    /// </summary>
    private void OnQuotePushed(string symbol, QuoteInfo quote)
    {
        if (!IsCurrentCode(symbol))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            if (quote is not null && IsCurrentCode(quote.Symbol))
            {
                UpdateQuoteSummary(quote);
            }
        });
    }

    /// <summary>
    /// Comparison ignores case. An empty symbol on either side never matches, so nothing is shown
    /// while the current contract has no instrument id.
    /// </summary>
    private bool IsCurrentCode(string symbol)
    {
        var currentSymbol = _currentCode.InstrumentId;
        return !string.IsNullOrEmpty(symbol) &&
               !string.IsNullOrEmpty(currentSymbol) &&
               string.Equals(symbol, currentSymbol, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Called on a contract switch before the new feed starts. It drops the stale quote, restores
    /// the placeholder colours and pushes a zero price into the attached stop estimate.
    /// </summary>
    private void ClearQuoteSummary()
    {
        _lastQuote = null;
        _lastPriceText.Text = "--";
        _lastPriceText.SetForegroundKey("Brush.TextPrimary");
        _changeRateText.Text = "--";
        _changeRateText.SetForegroundKey("Brush.TextPrimary");
        _upperLimitText.Text = "--";
        _upperLimitText.SetForegroundKey("Brush.DataRise");
        _lowerLimitText.Text = "--";
        _lowerLimitText.SetForegroundKey("Brush.DataFall");
        RefreshAttachedStopEstimateContext();
    }

    /// <summary>
    /// The quote is stored first so that seeding and the attached stop estimate see it. Last price
    /// and change rate share one colour chosen from the sign of RisePercent, while the limit prices
    /// keep fixed rise and fall colours.
    /// </summary>
    private void UpdateQuoteSummary(QuoteInfo quote)
    {
        if (quote is null)
        {
            return;
        }

        _lastQuote = quote;
        SeedTriggerPriceFromQuote(quote);
        RefreshAttachedStopEstimateContext();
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

    /// <summary>
    /// Seeds only once per contract, never when editing an existing order (so the saved trigger
    /// survives), and only from a finite positive last price. The trigger price and the
    /// time-condition extra price both receive the same value.
    /// </summary>
    private void SeedTriggerPriceFromQuote(QuoteInfo quote)
    {
        if (_triggerPriceSeeded || _existing is not null)
        {
            return;
        }

        var price = quote.LastPrice;
        if (double.IsNaN(price) || double.IsInfinity(price) || price <= 0)
        {
            return;
        }

        _triggerPriceSeeded = true;
        _triggerPriceInput.Value = (decimal)price;
        _timePriceInput.Value = (decimal)price;
    }

    /// <summary>
    /// Non-positive and non-finite prices show "--". Otherwise up to four decimals are shown
    /// without trailing zeros, e.g. 3512.50 becomes "3512.5".
    /// </summary>
    private static string FormatPrice(double price)
    {
        if (price <= 0 || double.IsNaN(price) || double.IsInfinity(price))
        {
            return "--";
        }

        return price.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// RisePercent is treated as a ratio and multiplied by 100. For example, 0.0123 becomes
    /// "+1.23%", -0.005 becomes "-0.50%", and exactly zero gets a plus sign.
    /// </summary>
    private static string FormatChangeRate(QuoteInfo quote)
    {
        var ratio = quote.RisePercent;
        if (double.IsNaN(ratio) || double.IsInfinity(ratio))
        {
            return "--";
        }

        var percent = ratio * 100;
        return (percent >= 0 ? "+" : string.Empty) + percent.ToString("0.00", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>
    /// Values within double.Epsilon of zero and non-finite values use the neutral text brush, so a
    /// flat quote is not coloured as a rise.
    /// </summary>
    private static string ResolveChangeBrushKey(QuoteInfo quote)
    {
        var ratio = quote.RisePercent;
        if (double.IsNaN(ratio) || double.IsInfinity(ratio) || Math.Abs(ratio) < double.Epsilon)
        {
            return "Brush.TextPrimary";
        }

        return ratio > 0 ? "Brush.DataRise" : "Brush.DataFall";
    }

    /// <summary>
    /// The form scrolls in the star row while the footer sits in the auto row, so the summary and
    /// submit button stay visible. The header's click-to-fill lambdas fetch _triggerPriceInput
    /// lazily because the trigger section is built after the quote row.
    /// </summary>
    private Control BuildContent()
    {
        var content = new StackPanel
        {
            Orientation = Orientation.Vertical
        }.WithSpacingMetric(ComponentMetricKeys.GapSm);

        content.Children.Add(BuildConditionTypeSelector());
        content.Children.Add(BuildContractAndQuoteRow());

        content.Children.Add(TradeFormLayout.SectionDivider());
        content.Children.Add(BuildTriggerSection());

        content.Children.Add(TradeFormLayout.SectionDivider());
        content.Children.Add(BuildOrderSection());

        content.Children.Add(TradeFormLayout.SectionDivider());
        content.Children.Add(BuildAttachedStopSection());

        content.Children.Add(BuildRiskTip());

        var scroll = new ScrollViewer
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        root.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        Grid.SetRow(scroll, 0);
        root.Children.Add(scroll);
        var footer = BuildFooter();
        Grid.SetRow(footer, 1);
        root.Children.Add(footer);
        return root;
    }

    /// <summary>
    /// Both trigger rows are built here, and UpdateConditionPanels later shows one of them. The
    /// open-trade switch lives in the section header.
    /// </summary>
    private Control BuildTriggerSection()
    {
        var priceTrigger = BuildPriceTriggerRow();
        var timeTrigger = BuildTimeTriggerRow();
        _openTradeSlot = BuildOpenTradeSlot();
        return TradeFormLayout.Section(
            TradeFormLayout.SectionHeader("触发条件", _openTradeSlot),
            priceTrigger,
            timeTrigger);
    }

    /// <summary>
    /// The rows are built first because BuildOrderActionRow creates _orderPriceField, which the
    /// handlers below subscribe to. The two header switches each refresh their dependent row state
    /// and then the summary.
    /// </summary>
    private Control BuildOrderSection()
    {
        var orderAction = BuildOrderActionRow();
        var priceProtection = BuildPriceProtectionRow();
        var timePriceSlot = BuildTimePriceRow();
        var validPeriod = BuildValidPeriodRow();

        _priceProtectionSlot = TradeFormLayout.SwitchWithLabel("价格保护", out var priceProtectionCheck);
        _priceProtectionCheck = priceProtectionCheck;
        _priceProtectionCheck.IsCheckedChanged += (_, _) =>
        {
            UpdatePriceProtectionState();
            UpdateSummary();
        };

        _timePriceSlot = TradeFormLayout.SwitchWithLabel("附加价格", out var timePriceCheck);
        _timePriceCheck = timePriceCheck;
        _timePriceCheck.IsCheckedChanged += (_, _) =>
        {
            UpdateTimePriceState();
            UpdateSummary();
        };

        // A price type change can switch price protection support on or off, so the protection
        // state is recomputed before the summary.
        _orderPriceField.PriceTypeChanged += _ =>
        {
            UpdatePriceProtectionState();
            UpdateSummary();
        };
        _orderPriceField.ValueChanged += _ => UpdateSummary();

        var optionsGrid = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };
        optionsGrid.Children.Add(_priceProtectionSlot);
        optionsGrid.Children.Add(_timePriceSlot);

        return TradeFormLayout.Section(
            TradeFormLayout.SectionHeader("委托内容", optionsGrid),
            orderAction,
            priceProtection,
            timePriceSlot,
            validPeriod);
    }

    /// <summary>
    /// The editor starts with the current contract's price step and decimals; ApplyPricePrecision
    /// updates it after contract switches. UpdateAttachedStopState disables this section for
    /// non-open offsets.
    /// </summary>
    private Control BuildAttachedStopSection()
    {
        _attachedStopEditor = new AttachedStopEditor(ResolvePriceStep(), ResolveDecimalPlaces());
        _attachedStopEditor.DraftChanged += (_, _) => UpdateSummary();
        RefreshAttachedStopEstimateContext();

        _attachedStopSection = TradeFormLayout.Section(
            TradeFormLayout.SectionHeader("附加止盈止损", _attachedStopEditor.ModeSelector),
            _attachedStopEditor);
        return _attachedStopSection;
    }

    /// <summary>
    /// Items follow ConditionValidPeriods.DisplayOrder, so SelectedIndex maps back to a period
    /// through SelectedValidPeriod and to an index through ConditionValidPeriods.IndexOf.
    /// </summary>
    private Control BuildValidPeriodRow()
    {
        _validPeriodCombo = TradeFormLayout.FormCombo([]);
        _validPeriodCombo.Width = 96;
        foreach (var period in ConditionValidPeriods.DisplayOrder)
        {
            _validPeriodCombo.Items.Add(ConditionValidPeriods.GetDisplayName(period));
        }

        _validPeriodCombo.SelectedIndex = 0;
        return TradeFormLayout.FieldRow("有效期", _validPeriodCombo);
    }

    /// <summary>
    /// Turning the switch on while the offset is reverse is undone at once with an error. Otherwise
    /// the handler refreshes enablement, reverse availability and the summary, then starts the
    /// next-open-time lookup without awaiting it; that method logs its own exceptions.
    /// </summary>
    private Control BuildOpenTradeSlot()
    {
        var openTradeSlot = TradeFormLayout.SwitchWithLabel("开盘触发", out var openTradeSwitch);
        _openTradeSwitch = openTradeSwitch;
        _openTradeSwitch.IsCheckedChanged += (_, _) =>
        {
            if (_openTradeSwitch.IsChecked == true && _offsetCombo.SelectedIndex == OffsetIndexReverse)
            {
                _openTradeSwitch.IsChecked = false;
                _ = ShowErrorAsync("开盘触发条件单不支持反手操作");
                return;
            }

            UpdateOpenTradeState();
            RefreshReverseAvailability();
            UpdateSummary();
            _ = RefreshOpenTradeTriggerTimeAsync();
        };

        return openTradeSlot;
    }

    /// <summary>
    /// For an existing order the contract is locked and cannot be unlocked; for a new order the
    /// user may pick any futures or options contract.
    /// </summary>
    private Control BuildContractAndQuoteRow()
    {
        _contractField = new ContractSearchField(string.Empty)
        {
            IsLocked = _existing is not null,
            AllowUserUnlock = _existing is null,
            Width = 180,
            AllowedProductClasses = new HashSet<ProductClass>(SupportedProductClasses)
        };
        if (!_code.IsBad)
        {
            _contractField.SetContract(_code);
        }
        _contractField.ContractSelected += OnContractSelected;

        _lastPriceText = TradeFormLayout.InlineValue("--");
        _changeRateText = TradeFormLayout.InlineValue("--");
        _upperLimitText = TradeFormLayout.InlineValue("--");
        _lowerLimitText = TradeFormLayout.InlineValue("--");
        // Clicking last, upper-limit or lower-limit price copies it into the trigger price. The
        // value is read at click time, and NaN is used when no quote has arrived.
        TradeFormLayout.MakeQuotePriceFillable(
            _lastPriceText,
            () => _lastQuote?.LastPrice ?? double.NaN,
            () => _triggerPriceInput,
            "点击填入触发价");
        TradeFormLayout.MakeQuotePriceFillable(
            _upperLimitText,
            () => _lastQuote?.UpperLimitPx ?? double.NaN,
            () => _triggerPriceInput,
            "点击填入触发价");
        TradeFormLayout.MakeQuotePriceFillable(
            _lowerLimitText,
            () => _lastQuote?.LowerLimitPx ?? double.NaN,
            () => _triggerPriceInput,
            "点击填入触发价");

        var quoteRow = TradeFormLayout.QuoteRow(_lastPriceText, _changeRateText, _upperLimitText, _lowerLimitText);
        quoteRow.VerticalAlignment = VerticalAlignment.Center;

        var contractRow = TradeFormLayout.FieldRow(
             "合约",
             _contractField);

        var row = new DockPanel
        {
            LastChildFill = false
        };
        DockPanel.SetDock(contractRow, Dock.Left);
        row.Children.Add(contractRow);
        DockPanel.SetDock(quoteRow, Dock.Right);
        row.Children.Add(quoteRow);
        row.Margin = new Thickness(ConditionOrderPriceStepperIconSize, 0, ConditionOrderPriceStepperIconSize, 0);
        return row;
    }

    /// <summary>
    /// Index 0 is the price condition and index 1 the time condition; the rest of the class tests
    /// SelectedIndex == 0 for price mode.
    /// </summary>
    private Control BuildConditionTypeSelector()
    {
        _conditionTypeSelector = new SegmentedSelector(["价格条件单", "时间条件单"]);
        _conditionTypeSelector.SelectionChanged += (_, _) =>
        {
            UpdateConditionPanels();
            UpdateSummary();
        };
        return _conditionTypeSelector;
    }

    /// <summary>
    /// The item order matches the CompareIndex constants. The trigger input updates the summary on
    /// both ValueChanged and TextChanged, so typing is reflected before the value is committed.
    /// </summary>
    private Control BuildPriceTriggerRow()
    {
        _compareCombo = TradeFormLayout.FormCombo(["≤", "≥"]);
        _compareCombo.Width = 96;
        _compareCombo.SelectionChanged += (_, _) => UpdateSummary();

        _triggerPriceInput = TradeFormLayout.FormStepper(96, "触发价格", 8);
        _triggerPriceInput.DecimalPlaces = ResolveDecimalPlaces();
        _triggerPriceInput.Step = (decimal)ResolvePriceStep();
        _triggerPriceInput.ValueChanged += (_, _) => UpdateSummary();
        _triggerPriceInput.TextChanged += (_, _) => UpdateSummary();

        _priceConditionPanel = TradeFormLayout.FieldRow(
            "价格",
            _compareCombo,
            _triggerPriceInput);
        return _priceConditionPanel;
    }

    /// <summary>
    /// Hidden at first because price mode is the default selection.
    /// </summary>
    private Control BuildTimeTriggerRow()
    {
        _triggerTimeInput = new ConditionTriggerTimeInput();
        _triggerTimeInput.TextChanged += (_, _) => UpdateSummary();
        _timeConditionPanel = TradeFormLayout.FieldRow("时间到达", _triggerTimeInput);
        _timeConditionPanel.IsVisible = false;
        return _timeConditionPanel;
    }

    /// <summary>
    /// Side index 0 is buy and 1 is sell; BuildCommand, the summary and ResolveSpecialPrice all
    /// rely on this order.
    /// </summary>
    private Control BuildOrderActionRow()
    {
        _sideCombo = TradeFormLayout.FormCombo(["买入", "卖出"]);
        _sideCombo.Width = 96;
        _sideCombo.SelectionChanged += (_, _) => UpdateSummary();

        _offsetCombo = TradeFormLayout.FormCombo([]);
        _offsetCombo.Width = 96;
        _offsetCombo.Items.Add(new FxComboBoxItem { Content = "开仓" });
        _offsetCombo.Items.Add(new FxComboBoxItem { Content = "平仓" });
        _reverseOffsetItem = new FxComboBoxItem { Content = "反手" };
        _offsetCombo.Items.Add(_reverseOffsetItem);
        _offsetCombo.SelectedIndex = 0;
        // The selection is set before subscribing, so the initial open selection does not run
        // OnOffsetChanged.
        _offsetCombo.SelectionChanged += (_, _) => OnOffsetChanged();

        // Middle price is disabled. The tick follows the current contract's price step, and
        // special prices such as market are resolved from the current quote through
        // ResolveSpecialPrice.
        _orderPriceField = new PriceInputField(
            allowMiddlePrice: false,
            label: string.Empty,
            cardHeight: 32,
            stepperButtonHeight: ConditionOrderPriceStepperButtonHeight,
            stepperIconSize: ConditionOrderPriceStepperIconSize)
        {
            MinTick = (decimal)ResolvePriceStep(),
            ResolveSpecialPrice = ResolveSpecialPrice,
            Width = 96
        };
        _orderPriceField.SetNormalBackgroundKey("Brush.SurfaceSecondary");

        // The volume stepper is limited to integers from 1 to MaxVolume. ClampValueOnCommit is
        // off, so ValidateVolume still checks the raw text at submit time.
        _volumeInput = TradeFormLayout.FormStepper(96, "1", MaxVolumeInputDigits);
        _volumeInput.DecimalPlaces = 0;
        _volumeInput.Step = 1;
        _volumeInput.Minimum = 1;
        _volumeInput.Maximum = MaxVolume;
        _volumeInput.AllowEmptyText = false;
        _volumeInput.ClampValueOnCommit = false;
        _volumeInput.Value = 1;
        // The volume affects both the summary and the attached stop estimate, which reads the
        // volume text.
        _volumeInput.ValueChanged += (_, _) =>
        {
            UpdateSummary();
            RefreshAttachedStopEstimateContext();
        };

        var volumeUnitPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        volumeUnitPanel.SetSpacingMetric(ComponentMetricKeys.GapXs);
        volumeUnitPanel.Children.Add(_volumeInput);
        volumeUnitPanel.Children.Add(TradeFormLayout.InlineLabel("手"));

        return TradeFormLayout.FieldRow("操作", _sideCombo, _offsetCombo, _orderPriceField, volumeUnitPanel);
    }

    /// <summary>
    /// Disabled at first; UpdatePriceProtectionState enables it only when the switch is on and the
    /// price type supports protection.
    /// </summary>
    private Control BuildPriceProtectionRow()
    {
        _priceProtectionInput = TradeFormLayout.FormStepper(96, "1", MaxPriceProtectionInputDigits);
        _priceProtectionInput.DecimalPlaces = 0;
        _priceProtectionInput.Step = 1;
        _priceProtectionInput.Minimum = 1;
        _priceProtectionInput.Maximum = MaxPriceProtectionTicks;
        _priceProtectionInput.AllowEmptyText = false;
        _priceProtectionInput.ClampValueOnCommit = false;
        _priceProtectionInput.Value = 1;
        _priceProtectionInput.IsEnabled = false;
        _priceProtectionInput.ValueChanged += (_, _) => UpdateSummary();

        _priceProtectionRow = TradeFormLayout.FieldRow("价格保护跳点", _priceProtectionInput);
        return _priceProtectionRow;
    }

    /// <summary>
    /// Compare combo and price stay disabled, and the row hidden, until UpdateTimePriceState sees
    /// the extra-price switch turned on.
    /// </summary>
    private Control BuildTimePriceRow()
    {
        _timePriceCompareCombo = TradeFormLayout.FormCombo(["≤", "≥"]);
        _timePriceCompareCombo.Width = 96;
        _timePriceCompareCombo.IsEnabled = false;
        _timePriceCompareCombo.SelectionChanged += (_, _) => UpdateSummary();

        _timePriceInput = TradeFormLayout.FormStepper(96, "价格", 8);
        _timePriceInput.DecimalPlaces = ResolveDecimalPlaces();
        _timePriceInput.Step = (decimal)ResolvePriceStep();
        _timePriceInput.IsEnabled = false;
        _timePriceInput.ValueChanged += (_, _) => UpdateSummary();

        _timePriceRow = TradeFormLayout.FieldRow("附加价格", _timePriceCompareCombo, _timePriceInput);
        _timePriceRow.IsVisible = false;
        return _timePriceRow;
    }

    private Control BuildRiskTip()
    {
        var tipText = TradeFormLayout.Hint("提示：1.条件单不保证成交或以触发价成交，可能会有1个或以上的交易滑点。详见");
        var tipLink = TradeFormLayout.RiskDisclosureLink(this);
        var tipRow = new WrapPanel { Orientation = Orientation.Horizontal };
        tipRow.Children.Add(tipText);
        tipRow.Children.Add(tipLink);
        var tipSecond = TradeFormLayout.Hint("2.当使用自定义页面多账户交易组创建期权或反手条件单时，仅交易组中有权限账户会成功创建。");
        // Only the second tip line is indented, by TipHangingIndent.
        tipSecond.Margin = new Thickness(TipHangingIndent, 0, 0, 0);

        var tip = new StackPanel { Orientation = Orientation.Vertical }.WithSpacingMetric(ComponentMetricKeys.GapXs);
        tip.Children.Add(tipRow);
        tip.Children.Add(tipSecond);
        tip.Margin = new Thickness(ConditionOrderPriceStepperIconSize, 0, ConditionOrderPriceStepperIconSize, 0);
        return tip;
    }

    /// <summary>
    /// The button caption follows the same three modes as the window title. The summary host is
    /// refilled by UpdateSummary whenever an input changes.
    /// </summary>
    private Control BuildFooter()
    {
        _submitButton = new FxButton { Variant = GalvaRiaButtonVariant.Primary, Content = _reactivating ? "激活" : _existing is null ? "创建条件单" : "保存", Width = FooterButtonWidth, Height = 32 };
        _submitButton.CornerRadius = new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusSm]);
        // SubmitAsync catches its own exceptions and guards against re-entry with _submitting.
        _submitButton.Click += async (_, _) => await SubmitAsync();
        var summaryTitle = new FxTextBlock { Text = "待确认：" };
        summaryTitle.VerticalAlignment = VerticalAlignment.Center;
        summaryTitle.SetFontSizeKey(FontKeys.Smaller);
        summaryTitle.SetForegroundKey("Brush.TextPrimary");
        summaryTitle.FontWeight = FontWeight.Normal;
        _summaryHost = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        var summaryRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        summaryRow.Children.Add(summaryTitle);
        summaryRow.Children.Add(_summaryHost);
        return TradeFormLayout.StickyFooter(
            summaryRow,
            _submitButton,
            TradeFormLayout.SummaryMaxWidth(EditWindowWidth));
    }

    /// <summary>
    /// Does nothing until BuildFooter has created the summary host.
    /// </summary>
    private void UpdateSummary()
    {
        if (_summaryHost is null)
        {
            return;
        }

        var segments = BuildSummarySegments();
        TradeFormLayout.FillSummary(_summaryHost, segments);
    }

    /// <summary>
    /// Returns an empty list when any required part is missing (contract name, price text, positive
    /// volume, trigger price or time), so the footer shows nothing rather than a partial sentence.
    /// Example with price step 0.2: "≤" and trigger 3500, buy, open, 2 lots gives segments "当价格",
    /// "跌至" (fall colour), " 3500.0 时，以{price} ", "买开" (rise colour), then the name and "2手".
    /// </summary>
    private List<TradeFormLayout.SummarySegment> BuildSummarySegments()
    {
        var segments = new List<TradeFormLayout.SummarySegment>();
        var displayName = _currentCode.IsBad ? string.Empty : _currentCode.GetChineseName();
        if (string.IsNullOrEmpty(displayName))
        {
            return segments;
        }

        var isBuy = _sideCombo.SelectedIndex == 0;
        var priceText = _orderPriceField.DisplayText;
        var volume = _volumeInput.Value;
        if (string.IsNullOrWhiteSpace(priceText) || volume <= 0)
        {
            return segments;
        }

        // Any index other than open or close is shown as reverse.
        var offsetText = _offsetCombo.SelectedIndex switch
        {
            OffsetIndexOpen => "开",
            OffsetIndexClose => "平",
            _ => "反手"
        };

        if (_conditionTypeSelector.SelectedIndex == 0)
        {
            var triggerPrice = ParseDecimal(_triggerPriceInput.Text);
            if (triggerPrice <= 0)
            {
                return segments;
            }

            var compareText = _compareCombo.SelectedIndex == CompareIndexLessOrEqual ? "跌至" : "涨至";
            segments.Add(new TradeFormLayout.SummarySegment("当价格"));
            var isLessOrEqual = _compareCombo.SelectedIndex == CompareIndexLessOrEqual;
            segments.Add(new TradeFormLayout.SummarySegment(compareText, isLessOrEqual ? "Brush.DataFall" : "Brush.DataRise"));
            segments.Add(new TradeFormLayout.SummarySegment($" {FormatPrice(triggerPrice)} 时，以{priceText} "));
        }
        else
        {
            var triggerTime = _triggerTimeInput.Text ?? string.Empty;
            if (string.IsNullOrWhiteSpace(triggerTime))
            {
                return segments;
            }

            // The extra-price wording appears only when open-trade is off, the extra-price switch
            // is on and the price is positive; otherwise only the time is described.
            if (_openTradeSwitch.IsChecked != true &&
                _timePriceCheck.IsChecked == true && _timePriceInput.Value > 0)
            {
                var timeCompare = _timePriceCompareCombo.SelectedIndex == CompareIndexLessOrEqual ? "≤" : "≥";
                segments.Add(new TradeFormLayout.SummarySegment(
                    $"时间到 {triggerTime} 且价格 {timeCompare} {FormatPrice(_timePriceInput.Value)}，以{priceText} "));
            }
            else
            {
                segments.Add(new TradeFormLayout.SummarySegment($"时间到 {triggerTime} 时，以{priceText} "));
            }
        }

        segments.Add(new TradeFormLayout.SummarySegment(
            (isBuy ? "买" : "卖") + offsetText,
            isBuy ? "Brush.DataRise" : "Brush.DataFall"));
        segments.Add(new TradeFormLayout.SummarySegment($" {displayName} {volume:0.##}手"));
        // Protection is described only under the same conditions that make BuildCondition send it:
        // price mode, switch on, and a supporting price type.
        if (_conditionTypeSelector.SelectedIndex == 0 &&
            _priceProtectionCheck.IsChecked == true &&
            SupportsPriceProtection() &&
            _priceProtectionInput.Value > 0)
        {
            segments.Add(new TradeFormLayout.SummarySegment($"且滑点 ≤ {_priceProtectionInput.Value:0.##}"));
        }

        return segments;
    }

    /// <summary>
    /// Uses fixed decimals from the current price step, so trailing zeros are kept. For example,
    /// with step 0.5 the format is "F1" and 3500 prints as "3500.0".
    /// </summary>
    private string FormatPrice(decimal value) =>
        value.ToString("F" + ResolveDecimalPlaces().ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

    /// <summary>
    /// Price mode shows the price row and the protection switch; time mode shows the time row, the
    /// extra-price switch and the open-trade switch. The dependent updates run after the visibility
    /// changes because they read the slot and panel visibility set here.
    /// </summary>
    private void UpdateConditionPanels()
    {
        var priceMode = _conditionTypeSelector.SelectedIndex == 0;
        _priceConditionPanel.IsVisible = priceMode;
        _timeConditionPanel.IsVisible = !priceMode;
        _priceProtectionSlot.IsVisible = priceMode;
        _timePriceSlot.IsVisible = !priceMode;
        UpdatePriceProtectionState();
        UpdateTimePriceState();
        _openTradeSlot.IsVisible = !priceMode;
        UpdateOpenTradeState();
        RefreshReverseAvailability();
    }

    /// <summary>
    /// Picking a disabled reverse item sets the selection back to open. That fires SelectionChanged
    /// again, and the re-entered call performs the attached stop and summary updates for open.
    /// </summary>
    private void OnOffsetChanged()
    {
        if (_offsetCombo.SelectedIndex == OffsetIndexReverse && !_reverseOffsetItem.IsEnabled)
        {
            _offsetCombo.SelectedIndex = OffsetIndexOpen;
            return;
        }

        UpdateAttachedStopState();
        UpdateSummary();
    }

    /// <summary>
    /// Attached stops are only allowed for open orders. Close and reverse clear the draft and
    /// disable the section, so BuildAttachedStops normally finds no strategy for them.
    /// </summary>
    private void UpdateAttachedStopState()
    {
        var supported = _offsetCombo.SelectedIndex == OffsetIndexOpen;
        if (!supported)
        {
            _attachedStopEditor?.ResetToNone();
        }

        if (_attachedStopSection is not null)
        {
            _attachedStopSection.IsEnabled = supported;
        }
    }

    /// <summary>
    /// Reverse requires an account, the switch service reporting support for it, and a condition
    /// that is not time mode with open-trade on. When reverse becomes unavailable while selected,
    /// the selection falls back to open.
    /// </summary>
    private void RefreshReverseAvailability()
    {
        var supported = _account != null && _conditionSwitchService?.SupportReverseCondiOrder(_account) == true;
        var isTriggerOpenCondition = _conditionTypeSelector.SelectedIndex == 1 && _openTradeSwitch.IsChecked == true;
        var reverseEnabled = supported && !isTriggerOpenCondition;
        _reverseOffsetItem.IsEnabled = reverseEnabled;

        if (!reverseEnabled && _offsetCombo.SelectedIndex == OffsetIndexReverse)
        {
            _offsetCombo.SelectedIndex = OffsetIndexOpen;
        }
    }

    /// <summary>
    /// The row is shown only when the slot is visible (time mode) and the switch is on.
    /// </summary>
    private void UpdateTimePriceState()
    {
        var enabled = _timePriceCheck.IsChecked == true;
        _timePriceCompareCombo.IsEnabled = enabled;
        _timePriceInput.IsEnabled = enabled;
        _timePriceRow.IsVisible = _timePriceSlot.IsVisible && enabled;
    }

    /// <summary>
    /// Ignores null, bad and unchanged contracts. _lastQuote is cleared before ApplyPricePrecision
    /// refreshes the estimate, and _triggerPriceSeeded is reset before StartQuoteFeed, because a
    /// cached quote there can seed the new trigger price immediately.
    /// </summary>
    private void OnContractSelected(Code_F code)
    {
        if (code is null || code.IsBad || code == _currentCode)
        {
            return;
        }

        StopQuoteFeed();
        _currentCode = code;
        _attachedEstimateContractLots = 0;
        ClearQuoteSummary();
        ApplyPricePrecision();
        _triggerPriceSeeded = false;
        StartQuoteFeed();
        // Trading sessions depend on the variety, so the next open time is looked up again for the
        // new contract.
        if (_openTradeSwitch.IsChecked == true)
        {
            _ = RefreshOpenTradeTriggerTimeAsync();
        }
    }

    /// <summary>
    /// The current contract's instrument id, used by the command, the condition draft and the
    /// attached stop context.
    /// </summary>
    private string SubmitSymbol => _currentCode.InstrumentId;

    /// <summary>
    /// Pushes the new contract's step and decimal places into every price input and the attached
    /// stop editor. For example, a step of 0.05 gives a tick of 0.05 with two decimals.
    /// </summary>
    private void ApplyPricePrecision()
    {
        var step = (decimal)ResolvePriceStep();
        var decimalPlaces = ResolveDecimalPlaces();

        _orderPriceField.MinTick = step;
        _triggerPriceInput.DecimalPlaces = decimalPlaces;
        _triggerPriceInput.Step = step;
        _timePriceInput.DecimalPlaces = decimalPlaces;
        _timePriceInput.Step = step;
        _attachedStopEditor?.UpdatePricePrecision((double)step, decimalPlaces);
        RefreshAttachedStopEstimateContext();
    }

    /// <summary>
    /// Open-trade is active only while the time panel is visible and the switch is on. It then
    /// locks trigger time, validity and the extra-price switch, turns off extra price and forces
    /// validity to the current trading day. It ends with UpdateTimePriceState so the extra-price
    /// row hides as well.
    /// </summary>
    private void UpdateOpenTradeState()
    {
        var enabled = _timeConditionPanel.IsVisible && _openTradeSwitch.IsChecked == true;
        _triggerTimeInput.IsEnabled = !enabled;
        _validPeriodCombo.IsEnabled = !enabled;
        _timePriceSlot.IsEnabled = !enabled;
        if (enabled)
        {
            _timePriceCheck.IsChecked = false;
            _validPeriodCombo.SelectedIndex = ConditionValidPeriods.IndexOf(ConditionValidPeriod.CurrentTradingDay);
        }

        UpdateTimePriceState();
    }

    /// <summary>
    /// The switch keeps its checked state even when unsupported, so the row can remain visible with
    /// the tick input disabled. The row itself shows only in price mode with the switch on.
    /// </summary>
    private void UpdatePriceProtectionState()
    {
        var supportsProtection = SupportsPriceProtection();
        var enabled = _priceProtectionCheck.IsChecked == true;
        _priceProtectionCheck.IsEnabled = supportsProtection;
        _priceProtectionInput.IsEnabled = supportsProtection && enabled;
        _priceProtectionRow.IsVisible = _priceProtectionSlot.IsVisible && enabled;
    }

    /// <summary>
    /// True only in special price mode with a type other than Market and AckMarket; limit prices
    /// never allow protection.
    /// </summary>
    private bool SupportsPriceProtection()
    {
        if (!_orderPriceField.IsSpecialPriceMode)
        {
            return false;
        }

        var priceType = _orderPriceField.SelectedPriceType;
        return priceType != OrderType.Market && priceType != OrderType.AckMarket;
    }

    /// <summary>
    /// Loads the saved condition-order defaults: price type, protection flag, ticks (at least 1)
    /// and validity by display name. The trigger time starts at the local clock. An existing order
    /// then overrides these values; the condition type stays changeable only when reactivating.
    /// </summary>
    private void ApplyDefaults()
    {
        var defaults = ServiceLocator.GetService<IConfigAccessor>()
            .GetProperty<TradeSettingsConfig, TradeConditionOrderSettings>(config => config.ConditionOrder);
        _orderPriceField.SetPriceType(defaults.DefaultOrderPriceType);
        _priceProtectionCheck.IsChecked = defaults.PriceProtectionEnabled;
        _priceProtectionInput.Value = Math.Max(1, defaults.PriceProtectionTicks);
        _validPeriodCombo.SelectedIndex = ConditionValidPeriods.IndexOf(ConditionValidPeriods.FromDisplayName(defaults.Validity));
        UpdatePriceProtectionState();
        _triggerTimeInput.Text = DateTime.Now.ToString("HH:mm:ss");

        if (_existing != null)
        {
            ApplyExisting(_existing);
            _conditionTypeSelector.IsLocked = !_reactivating;
        }

        // Runs last so visibility, enablement and reverse availability match both the defaults and
        // any loaded order.
        UpdateConditionPanels();
        UpdateAttachedStopState();
    }

    /// <summary>
    /// Restores the order's fields. IsReverse takes precedence over Offset. A limit price is
    /// restored only for limit orders with a positive price, and the volume is at least 1.
    /// </summary>
    private void ApplyExisting(CondiOrderInfo order)
    {
        _sideCombo.SelectedIndex = order.Side == OrderSide.Buy ? 0 : 1;
        _offsetCombo.SelectedIndex = order.IsReverse
            ? OffsetIndexReverse
            : order.Offset == Offset.Open ? OffsetIndexOpen : OffsetIndexClose;
        _orderPriceField.SetPriceType(order.OrderType);
        if (order.OrderType == OrderType.Limit && order.OrderPrice > 0)
        {
            _orderPriceField.Value = (decimal)order.OrderPrice;
        }

        _volumeInput.Value = Math.Max(1, order.Volume);
        _validPeriodCombo.SelectedIndex = ConditionValidPeriods.IndexOf(ConditionValidPeriods.FromValidDays(order.ValidDays));
        _attachedStopEditor?.SetDraft(AttachedStopBuilder.ToDraft(order.AttachedStops, ResolvePriceStep()));

        var condition = order.Condition;
        if (condition is null)
        {
            return;
        }

        // Time, TimePrice and TimeOpenTrade select time mode; every other condition type opens in
        // price mode.
        var timeMode = condition.Type is ConditionType.Time or ConditionType.TimePrice or ConditionType.TimeOpenTrade;
        // 编辑初始化必须静默赋值。
        _conditionTypeSelector.SetSelectedIndexSilently(timeMode ? 1 : 0);
        UpdateConditionPanels();
        UpdateConditionPanels();

        // Set after the panels are visible so the switch's handler sees time mode and updates
        // states. The explicit refresh below fetches the next open time for the loaded contract.
        _openTradeSwitch.IsChecked = condition.Type == ConditionType.TimeOpenTrade;
        if (_openTradeSwitch.IsChecked == true)
        {
            _ = RefreshOpenTradeTriggerTimeAsync();
        }

        if (condition.Type == ConditionType.TimePrice)
        {
            // 附加价格属于时间条件单。
            _timePriceCheck.IsChecked = true;
            // The saved added comparison picks "≥" (index 1) when true and "≤" otherwise.
            _timePriceCompareCombo.SelectedIndex = condition.AddedIsGreaterOrEqual ? CompareIndexGreaterOrEqual : CompareIndexLessOrEqual;
            if (decimal.TryParse(condition.AddedValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var tp))
            {
                _timePriceInput.Value = tp;
            }
            UpdateTimePriceState();
        }

        // A saved time replaces the clock time preset by ApplyDefaults, but only in time modes.
        if (timeMode && !string.IsNullOrWhiteSpace(condition.Value))
        {
            _triggerTimeInput.Text = condition.Value;
        }

        // For TimePrice the added price is also copied into the price trigger input. For other
        // types Value is parsed; when it holds a time such as 09:30:00 the parse fails and the
        // input keeps its value.
        var priceValue = condition.Type == ConditionType.TimePrice ? condition.AddedValue : condition.Value;
        var priceCompare = condition.Type == ConditionType.TimePrice ? condition.AddedIsGreaterOrEqual : condition.IsGreaterOrEqual;
        if (decimal.TryParse(priceValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var p))
        {
            _triggerPriceInput.Value = p;
        }

        _compareCombo.SelectedIndex = priceCompare ? CompareIndexGreaterOrEqual : CompareIndexLessOrEqual;
        // Protection is restored only for a positive PriceLimitUnit; otherwise the defaults from
        // settings remain.
        if (condition.PriceLimitUnit > 0)
        {
            _priceProtectionCheck.IsChecked = true;
            _priceProtectionInput.Value = condition.PriceLimitUnit;
            UpdatePriceProtectionState();
        }
    }

    /// <summary>
    /// Checks run in order: service, volume, price protection, condition and command, attached
    /// stops, immediate-trigger confirmation. Volume and protection errors use the anchored global
    /// prompt, and the rest use a dialog. The button is disabled only after all checks pass.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (_submitting)
        {
            return;
        }

        var opService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (opService is null)
        {
            await ShowErrorAsync("条件单服务不可用");
            return;
        }

        var volumeError = ValidateVolume();
        if (volumeError is not null)
        {
            GalvaRiaGlobalPromptService.ShowError(volumeError, anchorWindow: this);
            return;
        }

        var protectionError = ValidatePriceProtection();
        if (protectionError is not null)
        {
            GalvaRiaGlobalPromptService.ShowError(protectionError, anchorWindow: this);
            return;
        }

        var command = BuildCommand(out var validationError);
        if (command is null)
        {
            await ShowErrorAsync(validationError ?? "参数不完整");
            return;
        }

        var stops = BuildAttachedStops(out var stopsValidationError);
        if (stopsValidationError is not null)
        {
            await ShowErrorAsync(stopsValidationError);
            return;
        }

        if (!await ConfirmImmediateTriggerAsync(command))
        {
            return;
        }

        _submitting = true;
        _submitButton.IsEnabled = false;
        try
        {
            ResultInfo result;
            // Reactivation always creates a new order, with or without attached stops, and never
            // calls the modify methods.
            if (_reactivating)
            {
                result = stops.Count > 0
                    ? await opService.CreateWithStopsAsync(command, stops)
                    : await opService.CreateAsync(command);
            }
            else
            {
                result = _existing is not null
                    ? await SubmitModificationAsync(opService, _existing, command, stops)
                    : stops.Count > 0
                        ? await opService.CreateWithStopsAsync(command, stops)
                        : await opService.CreateAsync(command);
            }

            // A null or error result shows the service's message and leaves the window open for
            // correction.
            if (result is null || result.IsError)
            {
                var message = result?.ErrorMsg ?? "未知原因";
                LogHelper.Trade.LogError("[ConditionOrderEditWindow] 提交失败：" + message);
                await ShowErrorAsync(message);
                return;
            }

            // Defaults are saved only after a successful submit. The window closes before host
            // callbacks run, so a slow or failing host refresh cannot block closing.
            SaveDefaults(command);
            Close();
            await NotifySubmittedAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ConditionOrderEditWindow] 提交异常：" + ex);
            await ShowErrorAsync("提交异常，请稍后重试");
        }
        finally
        {
            // Runs even after Close, so the guard and button are restored on every path.
            _submitting = false;
            _submitButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Chooses between the plain modify call and the modify-with-stops call. The latter receives
    /// the whole existing order rather than only its order number.
    /// </summary>
    private async Task<ResultInfo> SubmitModificationAsync(
        ICondiOrderOpService opService,
        CondiOrderInfo existing,
        CondiOrderCommand command,
        IReadOnlyList<StopOrderCommand> stops)
    {
        // 反手条件单只走纯编辑路径，不带附加止盈止损。
        if (command.IsReverse)
        {
            return await opService.ModifyAsync(existing.OrderNo, command);
        }

        // 新旧均无附加止盈止损时，只发普通条件单修改。
        if (stops.Count == 0 && !existing.HasAttachedStops && existing.AttachedStops.Count == 0)
        {
            return await opService.ModifyAsync(existing.OrderNo, command);
        }

        return await opService.ModifyWithStopsAsync(existing, command, stops);
    }

    /// <summary>
    /// Invokes each handler separately and logs its exception, so one failing host refresh does not
    /// skip the others.
    /// </summary>
    private async Task NotifySubmittedAsync()
    {
        if (SubmittedAsync is null)
        {
            return;
        }

        foreach (var callback in SubmittedAsync.GetInvocationList())
        {
            try
            {
                await ((Func<Task>)callback)();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[ConditionOrderEditWindow] 提交后的宿主刷新失败：" + ex);
            }
        }
    }

    /// <summary>
    /// Returns an empty list, with no error, when there is no editor or no strategy. Non-open
    /// offsets and editor validation failures return an empty list plus an error, which SubmitAsync
    /// treats as blocking. Validity and loss or profit order types come from the stop-order
    /// settings, not from this form's validity combo.
    /// </summary>
    private IReadOnlyList<StopOrderCommand> BuildAttachedStops(out string? validationError)
    {
        validationError = null;
        if (_attachedStopEditor is null || !_attachedStopEditor.HasStrategy)
        {
            return [];
        }

        if (_offsetCombo.SelectedIndex != OffsetIndexOpen)
        {
            validationError = _offsetCombo.SelectedIndex == OffsetIndexReverse
                ? "反手不支持附加止损止盈！" : "平仓不支持附加止损止盈！";
            return [];
        }

        validationError = _attachedStopEditor.Validate();
        if (validationError is not null)
        {
            return [];
        }

        var tradeSetting = ServiceLocator.GetService<IConfigAccessor>()
            .GetProperty<TradeSettingsConfig, TradeStopOrderSettings>(config => config.StopOrder);
        var context = new AttachedStopContext
        {
            Account = _account,
            Symbol = SubmitSymbol,
            ExchangeId = _currentCode.Exchange.ToString(),
            IsOption = _currentCode.ProductClass == ProductClass.Option,
            PriceStep = ResolvePriceStep(),
            OpenSide = _sideCombo.SelectedIndex == 0 ? OrderSide.Buy : OrderSide.Sell,
            Volume = ParseInt(_volumeInput.Text, 1),
            ValidDays = (int)ConditionValidPeriods.FromDisplayName(tradeSetting.Validity),
            LossOrderType = tradeSetting.LossOrderPriceType,
            ProfitOrderType = tradeSetting.ProfitOrderPriceType,
            BasePrice = tradeSetting.BasePrice,
            CloseOffset = ResolveCloseOffset()
        };

        return AttachedStopBuilder.Build(_attachedStopEditor.GetDraft(), context);
    }

    /// <summary>
    /// Whether to close today's position comes from the trade settings for the contract's variety.
    /// It is then combined with the exchange and CompanyCollection.IsMoNi(_account) by
    /// StopOrderPositionRules.
    /// </summary>
    private Offset ResolveCloseOffset()
    {
        var tradeSettings = ServiceLocator.TryGetService<ITradeSettingsAccessor>();
        var mayCloseToday = tradeSettings != null && !_currentCode.IsBad && tradeSettings.ShouldCloseToday(_currentCode.GetVarietyCode());
        return StopOrderPositionRules.ResolveOffset(_currentCode.Exchange, CompanyCollection.IsMoNi(_account), mayCloseToday);
    }

    /// <summary>
    /// Reads the raw text because the stepper does not clamp on commit. For example, empty or "abc"
    /// asks for a volume, "0" is below 1, and "100000" exceeds MaxVolume.
    /// </summary>
    private string? ValidateVolume()
    {
        var text = _volumeInput.Text?.Trim() ?? string.Empty;
        if (text.Length == 0 ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var volume))
        {
            return "请输入手数";
        }

        if (volume < 1)
        {
            return "手数不可小于1";
        }

        return volume > MaxVolume ? $"手数不能超过{MaxVolume}" : null;
    }

    /// <summary>
    /// Validates only when protection would actually be sent, mirroring the condition in
    /// BuildCondition and the summary.
    /// </summary>
    private string? ValidatePriceProtection()
    {
        if (_conditionTypeSelector.SelectedIndex != 0 ||
            _priceProtectionCheck.IsChecked != true ||
            !SupportsPriceProtection())
        {
            return null;
        }

        var text = _priceProtectionInput.Text?.Trim() ?? string.Empty;
        if (text.Length == 0 ||
            !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
        {
            return "请输入价格保护跳点";
        }

        if (value <= 0)
        {
            return "价格保护不可为0";
        }

        return value > MaxPriceProtectionTicks ? $"价格保护跳点不能超过{MaxPriceProtectionTicks}" : null;
    }

    /// <summary>
    /// Fills OrderType and Side on the condition draft as well as on the command. A reverse
    /// selection sends Offset.Close with IsReverse true, and non-limit orders send an OrderPrice of
    /// 0.
    /// </summary>
    private CondiOrderCommand? BuildCommand(out string? validationError)
    {
        validationError = null;
        if (_account is null || _currentCode.IsBad)
        {
            validationError = "账户或合约信息缺失";
            return null;
        }

        var condition = BuildCondition(out validationError);
        if (condition is null)
        {
            return null;
        }

        var (orderType, orderPrice) = _orderPriceField.GetPriceInfo();
        if (orderType == OrderType.Limit && orderPrice <= 0)
        {
            validationError = "请输入委托价格";
            return null;
        }

        var isBuy = _sideCombo.SelectedIndex == 0;
        var side = isBuy ? OrderSide.Buy : OrderSide.Sell;
        condition.OrderType = orderType;
        condition.Side = side;
        return new CondiOrderCommand
        {
            Account = _account,
            Symbol = SubmitSymbol,
            ExchangeId = _currentCode.Exchange.ToString(),
            Condition = condition,
            Side = side,
            Offset = _offsetCombo.SelectedIndex == OffsetIndexOpen ? Offset.Open : Offset.Close,
            IsReverse = _offsetCombo.SelectedIndex == OffsetIndexReverse,
            OrderType = orderType,
            OrderPrice = orderType == OrderType.Limit ? (double)orderPrice : 0,
            Volume = ParseInt(_volumeInput.Text, 1),
            ValidDays = (int)SelectedValidPeriod(),
            IsOption = _currentCode.ProductClass == ProductClass.Option
        };
    }

    /// <summary>
    /// Protection ticks are non-zero only in price mode with the switch on and a supporting price
    /// type; 0 means no protection. Prices are written with the invariant culture.
    /// </summary>
    private ConditionDraft? BuildCondition(out string? validationError)
    {
        validationError = null;
        var priceProtectionTicks = _conditionTypeSelector.SelectedIndex == 0 &&
                                   _priceProtectionCheck.IsChecked == true &&
                                   SupportsPriceProtection()
            ? ParseInt(_priceProtectionInput.Text, 0)
            : 0;

        if (_conditionTypeSelector.SelectedIndex == 0)
        {
            var price = ParseDecimal(_triggerPriceInput.Text);
            if (price <= 0)
            {
                validationError = "请输入触发价格";
                return null;
            }

            return new ConditionDraft
            {
                Symbol = SubmitSymbol,
                Type = ConditionType.Price,
                Value = price.ToString(CultureInfo.InvariantCulture),
                IsGreaterOrEqual = _compareCombo.SelectedIndex == CompareIndexGreaterOrEqual,
                PriceLimitUnit = priceProtectionTicks
            };
        }

        // With open-trade on, the time text is filled by RefreshOpenTradeTriggerTimeAsync, so a
        // parse failure means the next open time is not known yet.
        var isOpenTradePrice = _openTradeSwitch.IsChecked == true;
        if (!TryParseTriggerTime(_triggerTimeInput.Text, out var triggerTime))
        {
            validationError = isOpenTradePrice
                ? "暂时无法确定该合约的下一个开盘时间，请稍后重试"
                : "请按 HH:mm:ss 输入触发时间";
            return null;
        }

        // Open-trade skips the check against now because the next open may fall on a later day.
        if (!isOpenTradePrice)
        {
            validationError = ValidateTriggerTimeAgainstNow(triggerTime);
            if (validationError is not null)
            {
                return null;
            }
        }

        var hasTimeExtraPrice = !isOpenTradePrice && _timePriceCheck.IsChecked == true;
        // Parsed even when unused; only a requested extra price must be positive.
        var timePrice = ParseDecimal(_timePriceInput.Text);
        if (hasTimeExtraPrice && timePrice <= 0)
        {
            validationError = "请输入附加条件价格";
            return null;
        }

        // Normalises to three parts, e.g. input "09:30" is sent as "09:30:00".
        var timeText = triggerTime.ToString("hh\\:mm\\:ss", CultureInfo.InvariantCulture);
        if (hasTimeExtraPrice)
        {
            return new ConditionDraft
            {
                Symbol = SubmitSymbol,
                Type = ConditionType.TimePrice,
                Value = timeText,
                AddedValue = timePrice.ToString(CultureInfo.InvariantCulture),
                AddedIsGreaterOrEqual = _timePriceCompareCombo.SelectedIndex == CompareIndexGreaterOrEqual
            };
        }

        return new ConditionDraft
        {
            Symbol = SubmitSymbol,
            Type = isOpenTradePrice ? ConditionType.TimeOpenTrade : ConditionType.Time,
            Value = timeText
        };
    }

    /// <summary>
    /// Checks against server time rather than the local clock and the currently selected validity.
    /// </summary>
    private string? ValidateTriggerTimeAgainstNow(TimeSpan triggerTime) =>
        ValidateTriggerTime(triggerTime, DateTimeService.ServerTime.TimeOfDay, SelectedValidPeriod());

    /// <summary>
    /// 按有效期与当前时间校验触发时间，考虑夜盘边界。
    /// </summary>
    internal static string? ValidateTriggerTime(TimeSpan triggerTime, TimeSpan now, ConditionValidPeriod validPeriod)
    {
        if (validPeriod != ConditionValidPeriod.CurrentTradingDay)
        {
            return null;
        }

        // Worked cases: at now 20:00 a trigger of 10:00 counts as the next morning and passes; at
        // 10:00 a trigger of 09:00 is rejected; at 17:00 a trigger of 10:00 is rejected because
        // 17:00 is not after 18:00; at 10:00 a trigger of 21:30 fails the same-day check below,
        // while at 17:00 it passes.
        var nightSessionTomorrow = now > NightSessionBoundary && triggerTime < DaySessionCutoff;
        if (triggerTime <= now && !nightSessionTomorrow)
        {
            return "触发时间必须晚于当前时间";
        }

        return now <= DaySessionCutoff && triggerTime >= NightSessionOpen ? "当日无法触发条件单，请设置多日有效" : null;
    }

    /// <summary>
    /// Only price conditions already reached at the current last price need confirmation. Returning
    /// false makes SubmitAsync stop before anything is sent.
    /// </summary>
    private async Task<bool> ConfirmImmediateTriggerAsync(CondiOrderCommand command)
    {
        if (command.Condition is not { Type: ConditionType.Price } condition || !CanTriggerNow(condition))
        {
            return true;
        }

        var result = await GalvaRiaDialogService.ShowImmediatePriceTriggerConfirmAsync(this);
        return result == GalvaRiaDialogResult.Confirmed;
    }

    /// <summary>
    /// Without a quote service, contract or cached quote, the condition is treated as not reached,
    /// so no confirmation is asked.
    /// </summary>
    private bool CanTriggerNow(ConditionDraft condition)
    {
        if (_quoteService is null ||
            _currentCode.IsBad ||
            !_quoteService.GetQuoteInfo(_currentCode.InstrumentId, _currentCode.Exchange, out var quote) ||
            quote is null)
        {
            return false;
        }

        return ConditionTriggerRules.IsPriceConditionReached(condition, quote.LastPrice);
    }

    /// <summary>
    /// Empty or unparsable text gives 0, which callers treat as missing input.
    /// </summary>
    private static decimal ParseDecimal(string? text) =>
        decimal.TryParse(text?.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : 0;
    /// <summary>
    /// Returns the fallback for empty or unparsable text; callers pass 1 for volume and 0 or 1 for
    /// protection ticks.
    /// </summary>
    private static int ParseInt(string? text, int fallback) =>
        int.TryParse(text?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    /// <summary>
    /// Accepts "HH:mm" or "HH:mm:ss" and keeps only the time of day, e.g. "21:05" becomes 21:05:00.
    /// </summary>
    private static bool TryParseTriggerTime(string? text, out TimeSpan time)
    {
        time = default;
        var normalized = text?.Trim() ?? string.Empty;
        if (!DateTime.TryParseExact(
                normalized,
                ["HH:mm", "HH:mm:ss"],
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var value))
        {
            return false;
        }

        time = value.TimeOfDay;
        return true;
    }

    /// <summary>
    /// A limit price type is never saved as the default price type. Ticks are clamped to
    /// 1..MaxPriceProtectionTicks, and validity is stored by display name. Failures are only logged
    /// because the order has already been submitted.
    /// </summary>
    private void SaveDefaults(CondiOrderCommand command)
    {
        try
        {
            var accessor = ServiceLocator.GetService<IConfigAccessor>();
            if (command.OrderType != OrderType.Limit)
            {
                accessor.SetProperty<TradeSettingsConfig, OrderType>(config => config.ConditionOrder.DefaultOrderPriceType, command.OrderType);
            }

            accessor.SetProperty<TradeSettingsConfig, bool>(config => config.ConditionOrder.PriceProtectionEnabled, _priceProtectionCheck.IsChecked == true);
            accessor.SetProperty<TradeSettingsConfig, int>(
                config => config.ConditionOrder.PriceProtectionTicks,
                Math.Clamp(ParseInt(_priceProtectionInput.Text, 1), 1, MaxPriceProtectionTicks));
            accessor.SetProperty<TradeSettingsConfig, string>(config => config.ConditionOrder.Validity, ConditionValidPeriods.GetDisplayName(SelectedValidPeriod()));
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ConditionOrderEditWindow] 保存条件单默认值失败：" + ex);
        }
    }

    /// <summary>
    /// Out-of-range indices such as -1 fall back to the current trading day.
    /// </summary>
    private ConditionValidPeriod SelectedValidPeriod()
    {
        var index = _validPeriodCombo.SelectedIndex;
        return index >= 0 && index < ConditionValidPeriods.DisplayOrder.Count
            ? ConditionValidPeriods.DisplayOrder[index]
            : ConditionValidPeriod.CurrentTradingDay;
    }

    /// <summary>
    /// Asks the quote service for the price of the given special order type on the selected side.
    /// Null is returned when no service, no contract, no quote or a non-positive price.
    /// </summary>
    private decimal? ResolveSpecialPrice(OrderType orderType)
    {
        if (_quoteService is null || _currentCode.IsBad)
        {
            return null;
        }

        var side = _sideCombo.SelectedIndex == 0 ? OrderSide.Buy : OrderSide.Sell;
        return _quoteService.GetOrderQuote(_currentCode.InstrumentId, _currentCode.Exchange, orderType, side, out var price) && price > 0
            ? (decimal)price
            : null;
    }

    /// <summary>
    /// The dialog title follows the same mode logic as the window title.
    /// </summary>
    private Task ShowErrorAsync(string message) =>
        GalvaRiaDialogService.ShowMessageAsync(this, _reactivating ? "激活条件单" : _existing is null ? "创建条件单" : "修改条件单", message);

    /// <summary>
    /// With the switch off, the trigger time goes back to the local clock. When the variety or its
    /// sessions are unknown the text is left as it is. After the await, the result is dropped if
    /// the contract changed or the switch was turned off meanwhile. Exceptions are logged because
    /// every caller discards the task.
    /// </summary>
    private async Task RefreshOpenTradeTriggerTimeAsync()
    {
        try
        {
            if (_openTradeSwitch.IsChecked != true)
            {
                _triggerTimeInput.Text = DateTime.Now.ToString("HH:mm:ss");
                return;
            }

            var requestedCode = _currentCode;
            if (requestedCode.IsBad ||
                VarietyManager.VarietyInfos is null ||
                !VarietyManager.VarietyInfos.TryGetValue(requestedCode.GetVarietyCode(), out var variety) ||
                variety.TradeTimeList is null ||
                variety.TradeTimeList.Count == 0)
            {
                return;
            }

            var nextOpen = await ResolveNextOpenTradeTimeAsync(variety);
            if (requestedCode != _currentCode || _openTradeSwitch.IsChecked != true)
            {
                return;
            }

            _triggerTimeInput.Text = nextOpen.ToString("hh\\:mm\\:ss");
        }
        catch (Exception ex)
        {
            LogHelper.Trade.LogError("[ConditionOrderEditWindow] 开盘触发时间回显失败：" + ex);
        }
    }

    /// <summary>
    /// On a trading day, scans sessions in list order and returns the first one starting after now.
    /// A night session is returned only if IsVarietyTradingAt accepts its start; otherwise the
    /// first session's start is used. On other days, or when no later session exists, the first
    /// session's start is returned. For example, with list [09:00, 13:30, 21:00] and now 11:00, it
    /// returns 13:30.
    /// </summary>
    private static async Task<TimeSpan> ResolveNextOpenTradeTimeAsync(VarietyInfo variety)
    {
        var now = DateTimeService.ServerTime.TimeOfDay;
        var tradeDay = await TradeDate.IsTradeDay(DateTimeService.ServerTime);
        if (tradeDay)
        {
            foreach (var session in variety.TradeTimeList!)
            {
                if (now < session.StartTime)
                {
                    return session.IsNight
                        ? IsVarietyTradingAt(variety, session.StartTime) ? session.StartTime : variety.TradeTimeList![0].StartTime
                        : session.StartTime;
                }
            }
        }

        return variety.TradeTimeList![0].StartTime;
    }

    /// <summary>
    /// 判断品种在给定时间是否处于交易时段：首个与夜盘标志一致的时段允许提前 5 分钟，所有时段允许 10 秒容差。
    /// </summary>
    private static bool IsVarietyTradingAt(VarietyInfo variety, TimeSpan timeOfDay)
    {
        var tolerance = TimeSpan.FromSeconds(10);
        // The early-start session is the first one whose IsNight equals the variety's
        // IsNightTrading flag, which need not be a night session.
        var nightSession = variety.TradeTimeList!.FirstOrDefault(session => session.IsNight == variety.IsNightTrading);
        foreach (var session in variety.TradeTimeList!)
        {
            var effectiveStart = ReferenceEquals(session, nightSession)
                ? session.StartTime.Add(TimeSpan.FromMinutes(-5))
                : session.StartTime;
            // Example: for the early-start session 21:00–23:00, a time of 20:55 gives an effective
            // start of 20:55, and 20:55 plus 10 seconds is not before it, so the variety counts as
            // trading.
            if (timeOfDay + tolerance >= effectiveStart && timeOfDay <= session.EndTime + tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to 1 when the contract is bad, the variety is unknown or its step is not
    /// positive.
    /// </summary>
    private double ResolvePriceStep()
    {
        if (_currentCode.IsBad ||
            VarietyManager.VarietyInfos is null ||
            !VarietyManager.VarietyInfos.TryGetValue(_currentCode.GetVarietyCode(), out var variety) ||
            variety.PriceStep <= 0)
        {
            return 1;
        }

        return variety.PriceStep;
    }

    /// <summary>
    /// Passes a price of 0 when no positive last price is known. Lots are resolved lazily and
    /// cached, and the volume is taken from the stepper text, truncated, with 0 when unparsable.
    /// </summary>
    private void RefreshAttachedStopEstimateContext()
    {
        if (_attachedStopEditor is null)
        {
            return;
        }

        var latestPrice = _lastQuote is { } quote && quote.LastPrice > 0
            ? quote.LastPrice
            : 0;
        if (_attachedEstimateContractLots <= 0 && !_currentCode.IsBad)
        {
            _attachedEstimateContractLots = ResolveContractLots();
        }

        var volume = _volumeInput == null ? 0 : (int)ParseDecimal(_volumeInput.Text);
        _attachedStopEditor.UpdateEstimateContext(latestPrice, _attachedEstimateContractLots, volume);
    }

    /// <summary>
    /// Searches the quote-derived contract list under QuerySupport.LockObjDic, matching both symbol
    /// and exchange; 0 when no match is found.
    /// </summary>
    private double ResolveContractLots()
    {
        if (_currentCode.IsBad)
        {
            return 0;
        }

        lock (QuerySupport.LockObjDic)
        {
            var contract = QuerySupport.ContractInfosFromQuotes?.Find(
                contract => contract.Symbol == _currentCode.InstrumentId &&
                            contract.Exchange == _currentCode.Exchange);
            return contract?.Lots ?? 0;
        }
    }

    /// <summary>
    /// Finds the smallest i from 0 to 4 for which step × 10^i is whole within 1e-9, capped at 4.
    /// For example, 1 gives 0, 0.2 gives 1 (2.0000000000000004 is within tolerance), 0.05 gives 2,
    /// and 0.00001 gives 4.
    /// </summary>
    private int ResolveDecimalPlaces()
    {
        var step = ResolvePriceStep();
        for (var i = 0; i <= 4; i++)
        {
            var value = step * Math.Pow(10, i);
            if (Math.Abs(value - Math.Round(value)) < 1e-9)
            {
                return i;
            }
        }

        return 4;
    }

    /// <summary>
    /// Places a small secondary-coloured caption above the given control in a vertical stack.
    /// </summary>
    private static Control WithLabel(string label, Control content)
    {
        var text = new FxTextBlock { Text = label };
        text.SetFontSizeKey(FontKeys.Smaller);
        text.SetForegroundKey("Brush.TextSecondary");
        var panel = new StackPanel { Orientation = Orientation.Vertical }.WithSpacingMetric(ComponentMetricKeys.GapXs);
        panel.Children.Add(text);
        panel.Children.Add(content);
        return panel;
    }

    /// <summary>
    /// Sets the grid row and column on the content, then adds it to the grid.
    /// </summary>
    private static void AddCell(Grid grid, Control content, int row, int column)
    {
        Grid.SetRow(content, row);
        Grid.SetColumn(content, column);
        grid.Children.Add(content);
    }
}
