/*
 * Builds and wires the three-key order panel: a contract field, price and quantity fields, an
 * optional bid/ask row and an attached-stop editor sit in a scrollable top region, with the action
 * area and status text in a bottom region of an absorption panel whose size changes drive
 * ApplyLayout. Contract changes from the security setter and from account switching both go
 * through SetContract followed by OnContractSelected. Quotes arrive either through the shared
 * ReadyDataed event, filtered to the selected contract, or through this widget's own
 * QuoteRequestSub callback. Both paths post to the UI thread and funnel into ApplyQuote.
 * SubscribeToDataEvents and UnsubscribeFromDataEvents attach and detach the same handlers in
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Interface;
using GalvaRia.Interface.Configuration;
using GalvaRia.Interface.DiyPage;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Trade;
using GalvaRia.Interface.TradeLines;
using GalvaRia.Model;
using GalvaRia.Model.Quote;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget;

/// <summary>
/// 三键下单面板 —— 简洁风格下单组件
/// 上部：买一/卖一行情（实时）
/// 支持宽/窄两种布局模式
/// </summary>
public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable, ISecuritySelectionReceiver, IDiyPanelMenuContributor
{
    // ==================== 控件 ====================
    private ContractSearchField _contractField = null!;
    private PriceInputField _priceField = null!;
    private QtyInputField _qtyField = null!;

    private TextBlock _bid1PriceText = null!;
    private TextBlock _bid1VolumeText = null!;
    private TextBlock _ask1PriceText = null!;
    private TextBlock _ask1VolumeText = null!;
    private Border? _bid1VolumeBar;  // 买一量条
    private Border? _ask1VolumeBar;  // 卖一量条

    private TextBlock _askPriceText = null!;
    private TextBlock _bidPriceText = null!;
    private TextBlock _lastPriceText = null!;

    private TextBlock? _buyActionLabelText;
    private TextBlock? _sellActionLabelText;
    private TextBlock? _closeActionLabelText;
    private TextBlock? _closeShortActionLabelText;

    private TextBlock? _buySubText;
    private TextBlock? _sellSubText;
    private TextBlock? _closeSubText;
    private TextBlock? _closeShortSubText;
    private TextBlock _statusText = null!;

    private TextBlock? _cmdValText;        // Cmd 胶囊文本（当前选中命令）
    private GalvaRiaIcon? _cmdArrowIcon;      // Cmd 胶囊下拉箭头图标
    private NonActivatingPopupHost? _cmdPopup;
    private Border? _cmdCard;
    private Border? _cmdPopupContent;

    // 登录状态切换
    private Control? _actionButtonsContainer;
    private Control? _loginButtonContainer;

    // 上下布局：输入区窗口 + 按钮/状态窗口
    private Border? _topRegionClip;          // 输入区 Clip 窗口
    private Border? _bottomRegionClip;       // 按钮区 Clip 窗口
    private StackPanel? _bottomRegionContent; // 按钮区内容（动作区 + 状态栏）
    private Control? _actionArea;            // 共享动作区（宽布局）
    private Grid? _tradeFieldsGrid;
    private Control? _instructionField;

    /// <summary>
    /// Holds the accessor used for the default-quantity subscription, so that unsubscribing later
    /// targets the same instance; _tradeSettingsSubscribed records whether that subscription was
    /// made.
    /// </summary>
    private IConfigAccessor? _configAccessor;
    private bool _tradeSettingsSubscribed;
    private ContractInfo? _currentContractInfo;
    private ContractMargin? _currentMargin;
    private MarginInfo _currentMarginInfo;
    private OrderCommand _orderCommand;
    private bool _pendingDefaultQuantityRefresh;
    private bool _suppressQuantityValueChanged;
    private long _manualQuantityChangeVersion;
    private int _marginRefreshVersion;
    private int _marginRefreshRunning;
    private int _maxLotsRefreshVersion;
    private int _maxLotsRefreshRunning;
    /// <summary>
    /// A nonzero value means the widget is disposed; each UI callback posted by the account-switch
    /// code reads it with Volatile.Read and returns early.
    /// </summary>
    private int _isDisposed;
    /// <summary>
    /// Holds the upper and lower limit prices taken from the latest quote. A null member means no
    /// limit on that side. UpdatePriceLimitsFromQuote rewrites the tuple and then asks the price
    /// field to revalidate.
    /// </summary>
    private (decimal? UpperLimit, decimal? LowerLimit) _currentPriceLimits;

    private Grid? _bidAskGrid;
    private Grid? _volumeBarGrid;
    private Border? _volumeBarTrack;

    /// <summary>买一卡片。</summary>
    private Border? _bid1Card;
    /// <summary>卖一卡片。</summary>
    private Border? _ask1Card;

    private Grid? _actionBtnsGrid;
    private StackPanel? _buyCol;
    private StackPanel? _sellCol;
    private StackPanel? _closeCol;
    /// <summary>平空（Close Short）列。</summary>
    private StackPanel? _closeShortCol;
    private TextBlock? _closeShortPriceText;

    /// <summary>上次排版使用的可用宽度。</summary>
    private double _lastLayoutWidth;
    private double _lastLayoutHeight;
    private OrderEntryLayoutMode? _appliedLayoutMode;
    private int _appliedActionButtonColumnCount;

    private const double TradeFieldLabelWidth = 64.0;

    /// <summary>交易输入框右侧增减按钮图标尺寸。</summary>
    private const double TradeStepperIconSize = 20.0;

    private const double WideLayoutMinWidth = 600.0;
    private const double ActionButtonDividerSideGap = 8.0;
    private const double ActionButtonDividerHeight = 10.0;
    private const double ActionButtonMinWidth = 64.0;
    private const string MaxLotsComparisonGlyph = "≦";
    private const double ActionButtonWidthSafetyPadding = 6.0;
    private const double ActionButtonTextBlockHeight = 24.0;
    private const double NarrowActionButtonVerticalPadding = 2.0;
    private const double CommandArrowRightOffset = -4.0;
    private const double AssetRequestThrottleMilliseconds = 1000;

    private bool _suppressTradeContextPublish;

    private Control? _bidAskWrapper;
    private bool _showBidAsk;
    private TextBlock? _contractInfoText;
    private AttachedStopOffsetPanel? _attachedStopEditor;
    private bool _attachedStopEnabled;

    private const double TitleEntryIconSize = 16.0;
    private const double TitleEntryButtonBoxSize = 20.0;
    private FxButton? _conditionOrderEntryButton;
    private FxButton? _stopOrderEntryButton;
    private StackPanel? _titleEntryOverlay;

    /// <summary>
    /// Gives each widget instance its own 32-hex-character id ("N" format), passed as the owner
    /// when the shared trade-line preview state is cleared or deactivated.
    /// </summary>
    private readonly string _tradeLinePreviewOwnerId = Guid.NewGuid().ToString("N");
    private readonly Dictionary<OrderCommand, CommandPopupItem> _commandPopupItems = new();
    /// <summary>
    /// Interlocked.Increment returns the incremented shared seed, so each instance gets a distinct
    /// subscription id even when instances are created concurrently; the same id is later passed to
    /// QuoteRequestUnSub.
    /// </summary>
    private readonly int _quoteSubId = Interlocked.Increment(ref _subIdSeed);
    /// <summary>
    /// Starts as BadValue. Every check in this file treats null or IsBad as "no contract selected".
    /// </summary>
    private Code_F _currentCode = Code_F.BadValue;
    private OrderSide _closeButtonSide = OrderSide.Sell;
    private readonly object _assetRequestLock = new();
    /// <summary>
    /// Both collections key on account strings with ordinal comparison, so ids that differ only in
    /// letter case are tracked separately; AssetRequestThrottleMilliseconds (1000) is the spacing
    /// paired with the last-request times.
    /// </summary>
    private readonly HashSet<string> _assetRequestingAccounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> _lastAssetRequestTimes = new(StringComparer.Ordinal);
    private readonly List<FxTextBlock> _actionLabelTextControls = new();
    private readonly List<OrderButtonVisualState> _orderButtonVisualStates = new();
    private bool _isSubTextBaseVisible = true;

    /// <summary>
    /// The service is resolved on every access and may be null, which is why each use goes through
    /// the null-conditional operator.
    /// </summary>
    private ITradeOrderPreviewState? TradeLinePreviewState =>
        ServiceLocator.TryGetService<ITradeOrderPreviewState>();

    private static IConfigAccessor? ConfigAccessor =>
        ServiceLocator.GetService<IConfigAccessor>();

    public ThreeKeyOrderWidget(ITrade trade) : base(trade)
    {
    }

    protected override bool ShowTradeContextGroupBar => false;

    private static string ComponentMetricKey(string componentKey, string metricName)
    {
        return FxComponentThemeTokens.MetricKey(componentKey, metricName);
    }

    private static double Metric(string metricKey)
    {
        return ThemeMetricExtension.EvaluateMetricExpression(metricKey);
    }

    /// <summary>
    /// These helpers hand BindThemeTokens a setter that assigns the size from the named metric,
    /// with that metric key listed as the dependency; the square variant writes one value to both
    /// width and height.
    /// </summary>
    private static void BindHeightMetric(Layoutable element, string metricKey)
    {
        element.BindThemeTokens(() => element.Height = Metric(metricKey), metricKey);
    }

    private static void BindWidthMetric(Layoutable element, string metricKey)
    {
        element.BindThemeTokens(() => element.Width = Metric(metricKey), metricKey);
    }

    private static void BindSquareMetric(Layoutable element, string metricKey)
    {
        element.BindThemeTokens(() =>
        {
            var value = Metric(metricKey);
            element.Width = value;
            element.Height = value;
        }, metricKey);
    }

    /// <summary>
    /// For example, if the line height is 18, the medium padding 6 and the small border 1, the
    /// field height is 18 + 6×2 + 1×2 = 32.
    /// </summary>
    private static void BindFieldHeight(Layoutable element)
    {
        element.BindThemeTokens(() =>
        {
            // 输入框高度 = 行高 + 上下内边距 + 上下边框。
            element.Height = Metric(GalvaRia.UI.LineHeightKeys.Height18)
                             + Metric(GalvaRia.UI.ComponentMetricKeys.PaddingMd) * 2.0
                             + Metric(GalvaRia.UI.ComponentMetricKeys.BorderSm) * 2.0;
        }, GalvaRia.UI.LineHeightKeys.Height18, GalvaRia.UI.ComponentMetricKeys.PaddingMd, GalvaRia.UI.ComponentMetricKeys.BorderSm);
    }

    /// <summary>当前合约。未选中时返回 <c>Security.BadSecurity</c>；设置时切换到对应的下单合约（合约锁定时忽略）。</summary>
    public GalvaRia.Model.Security security
    {
        // Converts the current code's instrument id and exchange through QuerySupport, and falls
        // back to BadSecurity when there is no valid code or the conversion yields null.
        get
        {
            if (_currentCode == null || _currentCode.IsBad)
                return GalvaRia.Model.Security.BadSecurity;
            return QuerySupport.ConvertSymbolToSecurity(_currentCode.InstrumentId, _currentCode.Exchange)
                ?? GalvaRia.Model.Security.BadSecurity;
        }
        // The setter gives up without changes on a bad security, a locked contract field, an empty
        // code, or a contract that fails the order-entry check.
        set
        {
            if (Security.IsNullOrBad(value))
                return;
            if (_contractField != null && _contractField.IsLocked)
                return;

            var instrumentId = value.Code?.ToString() ?? string.Empty;
            if (string.IsNullOrEmpty(instrumentId))
                return;

            // The quote cache is searched by symbol, ignoring case. When a match is found, its
            // symbol and exchange build the code. Otherwise the raw code string and the security's
            // market are used.
            var cachedContract = FindContractInfoFromQuoteCache(contract =>
                string.Equals(contract.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));
            if (!IsOrderEntryContract(value, cachedContract))
                return;

            var code = cachedContract != null
                ? new Code_F(cachedContract.Symbol, cachedContract.Exchange)
                : new Code_F(instrumentId, value.Market);
            // Returns early when the resolved code already equals the current one, so the same
            // contract is not selected twice.
            if (code == _currentCode)
                return;

            try
            {
                // The flag stays true while SetContract and OnContractSelected run, and the
                // finally block clears it even if either call throws.
                _suppressTradeContextPublish = true;
                _contractField?.SetContract(code);
                OnContractSelected(code);
            }
            finally
            {
                _suppressTradeContextPublish = false;
            }
        }
    }

    /// <summary>构建面板内容：上部输入区（行情 + 交易字段 + 附带止损），下部动作区与状态栏。</summary>
    protected override Control BuildContent()
    {
        // AllowedProductClasses restricts the search to the order-entry product set;
        // OnAccountSwitchedAsync rebuilds the same set on every account switch.
        _contractField = new ContractSearchField("合约", false, false, 36, false, true)
        {
            AllowedProductClasses = CreateOrderEntryProductClassSet()
        };
        // This is a static event, so the subscription outlives this widget's visual tree unless it
        // is removed elsewhere.
        TradeProductFeatures.VisibleProductsChanged += OnVisibleProductsChanged;
        _priceField = new PriceInputField("价格", 36, 15, 20);
        _qtyField = new QtyInputField("手数");
        // A minimum and starting value of 1 mean the quantity begins at a valid single lot.
        _qtyField.Min = 1;
        _qtyField.Value = 1;
        // Fund-percent presets stay off until UpdateLoginState enables them for a logged-in
        // account.
        _qtyField.EnableFundPercentPresets = false;
        _qtyField.QuantityPresetValuesProvider = GetQuantityPresetValues;
        _qtyField.FundPercentPresetValuesProvider = GetFundPercentPresetValues;
        _qtyField.PercentPresetValueResolver = ResolvePercentPresetQty;
        _qtyField.ValueChanged += OnQuantityValueChanged;
        _priceField.ResolveSpecialPrice = ResolveSpecialPrice;
        _priceField.MinTickProvider = () => ResolveCurrentMinTick();
        _contractField.ContractSelected += OnContractSelected;
        _priceField.PriceTypeChanged += OnPriceTypeChanged;
        _priceField.ValueChanged += OnPriceValueChanged;
        _priceField.GotEditingFocus += ActivateTradeLinePreview;
        _priceField.LostEditingFocus += () => TradeLinePreviewState?.Clear(_tradeLinePreviewOwnerId);
        // The validator reads _currentPriceLimits; UpdatePriceLimitsFromQuote calls
        // RefreshValidation after changing those limits so the current price is checked again.
        _priceField.PriceValidator = ValidatePriceAgainstLimits;

        // The status text starts hidden, and every account switch hides it again.
        _statusText = new FxTextBlock
        {
            IsVisible = false,
            TextWrapping = TextWrapping.Wrap
        };
        TextBlockExtension.SetForegroundKey(_statusText, "Brush.DataRise");

        StackPanel fieldsStack = new FxStackPanel { Orientation = Orientation.Vertical };
        ThemeMetricExtension.SetSpacingMetric(fieldsStack, ComponentMetricKeys.GapXs);
        _bidAskWrapper = BuildBidAskRow();
        // The bid/ask row is always built, but its visibility follows _showBidAsk, which defaults
        // to false.
        _bidAskWrapper.IsVisible = _showBidAsk;
        fieldsStack.Children.Add(_bidAskWrapper);
        fieldsStack.Children.Add(BuildTradeFieldsGrid());
        fieldsStack.Children.Add(EnsureAttachedStopEditor());

        // Only vertical scrolling is allowed, so the fields wrap to the panel width instead of
        // overflowing sideways.
        var fieldsScroll = new FxScrollViewer
        {
            Content = fieldsStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            ShowScrollBarsOnPointerOver = false,
            ClipToBounds = true
        };
        _topRegionClip = new FxBorder
        {
            Child = fieldsScroll,
            ClipToBounds = true
        };

        _actionArea = BuildActionArea();
        _bottomRegionContent = new FxStackPanel { Orientation = Orientation.Vertical };
        ThemeMetricExtension.SetSpacingMetric(_bottomRegionContent, ComponentMetricKeys.GapSm);
        _bottomRegionContent.Children.Add(_actionArea);
        _bottomRegionContent.Children.Add(_statusText);
        _bottomRegionClip = new FxBorder
        {
            Child = _bottomRegionContent,
            ClipToBounds = true
        };

        // Applies the default price type with no contract yet, so the price field has a defined
        // mode before any selection.
        ApplyDefaultPriceType(null);

        // Any press on the panel activates the trade-line preview. Detaching from the visual tree
        // deactivates it under this widget's owner id.
        PointerPressed += (_, _) => ActivateTradeLinePreview();
        DetachedFromVisualTree += (_, _) => TradeLinePreviewState?.Deactivate(_tradeLinePreviewOwnerId);

        // The absorption panel holds exactly the top and bottom clip regions. Its theme binding
        // sets the spacing, the margins and MinTopHeight, the height of one field. The dependency
        // list also carries the same line-height, padding and border keys that BindFieldHeight
        // uses.
        var absorptionPanel = new OrderEntryAbsorptionPanel { ClipToBounds = true };
        absorptionPanel.Children.Add(_topRegionClip);
        absorptionPanel.Children.Add(_bottomRegionClip);
        absorptionPanel.BindThemeTokens(() =>
        {
            absorptionPanel.Spacing = Metric(s_orderEntryActionGapMetricKey);
            absorptionPanel.MinTopHeight = EstimateSingleFieldHeight();
            absorptionPanel.Margin = new Thickness(
                Metric(ComponentMetricKeys.MarginMd),
                Metric(ComponentMetricKeys.MarginSm),
                Metric(ComponentMetricKeys.MarginMd),
                Metric(ComponentMetricKeys.MarginMd));
        }, s_orderEntryActionGapMetricKey, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginSm,
            LineHeightKeys.Height18, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.BorderSm);
        // Each size change re-runs ApplyLayout; UpdateLoginState later repeats the layout using
        // _lastLayoutWidth and _lastLayoutHeight.
        absorptionPanel.SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width, e.NewSize.Height);

        var root = new FxBorder
        {
            Child = absorptionPanel,
            ClipToBounds = true
        };
        ThemeMetricExtension.SetCornerRadiusMetric(root, ComponentMetricKeys.RadiusMd);
        BorderExtension.SetBackgroundKey(root, "Brush.SurfaceSecondary");
        return root;
    }

    // ==================== 自动从账户成交中选择合约 ====================

    /// <summary>账户切换后，若合约为空则自动读取持仓列表，选中第一行持仓的合约。</summary>
    protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
    {
        _statusText.IsVisible = false;
        UpdateLoginState(account != null);

        if (_contractField != null)
        {
            _contractField.AllowedProductClasses = CreateOrderEntryProductClassSet();
        }

        // On logout the cached margin is dropped at once, and the max-lots reset and label refresh
        // are posted to the UI thread, where a disposal check runs first.
        if (account == null)
        {
            _currentMargin = null;
            _currentMarginInfo = default;
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _isDisposed) != 0)
                    return;
                ResetMaxLotsLabel();
                UpdateOrderButtonLabels();
            });
            return;
        }

        _currentMargin = null;
        _currentMarginInfo = default;

        // The asset request is awaited before margin or positions are used, and disposal is
        // checked again afterwards because the widget may have closed during the wait.
        await this.Trade.AssetDataCenter.Request(account, "switch", true);
        if (Volatile.Read(ref _isDisposed) != 0)
            return;

        if (_currentCode != null && !_currentCode.IsBad)
        {
            // The margin fetch is started but not awaited; the posted refresh redraws login state,
            // quote-dependent rows, contract info, max lots and labels for the contract already
            // selected.
            FetchMarginAsync(_currentCode);
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _isDisposed) != 0)
                    return;
                UpdateLoginState(true);
                UpdateBidAskRow(null);
                RefreshButtonPrices(null);
                UpdateContractInfoText(_currentCode);
                UpdateMaxLots();
                UpdateOrderButtonLabels();
            });
        }

        if (_currentCode == null || _currentCode.IsBad)
        {
            try
            {
            var positionList = await this.Trade.PositionDataCenter.GetAndRequest(account);
            if (positionList != null && positionList.Count > 0)
            {
                    // Picks the first position whose symbol and exchange pass the order-entry
                    // check, which is not always the first row of the list.
                    var firstPos = positionList.FirstOrDefault(position =>
                        IsOrderEntryCode(new Code_F(position.Symbol, position.Exchange)));
                    if (firstPos != null && !string.IsNullOrEmpty(firstPos.Symbol))
                    {
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (Volatile.Read(ref _isDisposed) != 0)
                                return;
                            // Checks again inside the posted callback, because a contract may have
                            // been selected between the position fetch and this callback; an
                            // existing selection is never overwritten.
                            if (_currentCode != null && !_currentCode.IsBad)
                                return;

                            var code = new Code_F(firstPos.Symbol, firstPos.Exchange);
                            _contractField?.SetContract(code);
                            OnContractSelected(code);
                        });
                    }
                }
            }
            catch { }
        }

        // This refresh runs after every logged-in switch, whether or not a contract was found.
        Dispatcher.UIThread.Post(() =>
        {
            if (Volatile.Read(ref _isDisposed) != 0)
                return;
            UpdateMaxLots();
            UpdateOrderButtonLabels();
        });
    }

    /// <summary>按登录状态切换动作按钮区与登录按钮区，并重新排版。</summary>
    private void UpdateLoginState(bool isLoggedIn)
    {
        // Changing which container is visible alters the content height, so the layout is re-run
        // with the last known size.
        UpdateConditionEntryVisibility();

        if (_actionButtonsContainer != null)
            _actionButtonsContainer.IsVisible = isLoggedIn;
        if (_loginButtonContainer != null)
            _loginButtonContainer.IsVisible = !isLoggedIn;
        if (_qtyField != null)
            _qtyField.EnableFundPercentPresets = isLoggedIn;

        ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
    }

    protected override void SubscribeToDataEvents()
    {
        ServiceLocator.GetService<ITradeQuoteService>().ReadyDataed += OnQuoteReceived;
        this.Trade.AssetDataCenter.OnAssetInfoChanged += OnAssetInfoChanged;
        this.Trade.PositionDataCenter.PositionUpdatedNotify += OnPositionDataChanged;

        // The accessor is resolved only once; if no service exists, the subscription is skipped
        // and _tradeSettingsSubscribed stays false.
        if (_configAccessor == null)
            _configAccessor = ServiceLocator.TryGetService<IConfigAccessor>();
        _configAccessor?.Subscribe<TradeSettingsConfig, TradeDefaultQuantitySettings>(
            settings => settings.DefaultQuantity, OnTradeSettingsChanged);
        _tradeSettingsSubscribed = _configAccessor != null;

        // The condition-order service is optional; without it, no session-ready handler is
        // attached.
        var condiOrderService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (condiOrderService != null)
            condiOrderService.SessionReady += OnConditionSessionReady;

        // When subscriptions are attached again while a contract is already selected, its quote
        // stream is re-requested.
        if (_currentCode != null && !_currentCode.IsBad)
            ResubscribeContractQuote();
    }

    /// <summary>重新订阅当前合约行情。</summary>
    private void ResubscribeContractQuote()
    {
        var codes = new List<Code_F> { _currentCode };
        // The callback ignores the symbol argument and hands the quote to ApplyQuote on the UI
        // thread.
        ServiceLocator.GetService<ITradeQuoteService>().QuoteRequestSub(_quoteSubId, codes, (sym, q) =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                ApplyQuote(q);
            });
        });
    }

    protected override void UnsubscribeFromDataEvents()
    {
        ServiceLocator.GetService<ITradeQuoteService>().ReadyDataed -= OnQuoteReceived;
        this.Trade.AssetDataCenter.OnAssetInfoChanged -= OnAssetInfoChanged;
        this.Trade.PositionDataCenter.PositionUpdatedNotify -= OnPositionDataChanged;

        // Uses the cached accessor so the handler is removed from the same instance it was added
        // to.
        _configAccessor?.Unsubscribe<TradeSettingsConfig, TradeDefaultQuantitySettings>(
            settings => settings.DefaultQuantity, OnTradeSettingsChanged);
        _tradeSettingsSubscribed = false;

        var condiOrderService = ServiceLocator.TryGetService<ICondiOrderOpService>();
        if (condiOrderService != null)
            condiOrderService.SessionReady -= OnConditionSessionReady;

        // Drops this widget's own quote subscription by its instance id.
        ServiceLocator.GetService<ITradeQuoteService>().QuoteRequestUnSub(_quoteSubId);
    }

    private void OnConditionSessionReady(BrokerAccount account)
    {
        // Session-ready events for any account other than the current one are ignored.
        if (account == null || CurrentAccount == null || !account.Equals(CurrentAccount))
            return;

        Dispatcher.UIThread.Post(UpdateConditionEntryVisibility);
    }

    /// <summary>行情推送：仅处理当前选中合约的行情。</summary>
    private void OnQuoteReceived(string symbol, QuoteInfo quote)
    {
        // The contract field's selection, when valid, takes precedence over _currentCode. Symbols
        // are compared ignoring case, so a push for "RB2410" passes while "rb2410" is selected.
        if (_currentCode == null || _currentCode.IsBad)
            return;

        var selected = _contractField?.SelectedContract;
        if (selected != null && !selected.IsBad)
        {
            if (!string.Equals(symbol, selected.InstrumentId, StringComparison.OrdinalIgnoreCase))
                return;
        }
        else if (!string.Equals(symbol, _currentCode.InstrumentId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Dispatcher.UIThread.Post(() =>
        {
            ApplyQuote(quote);
        });
    }

    /// <summary>
    /// The bid/ask row and button prices are refreshed first, then max lots, the price limits and a
    /// margin refresh request follow.
    /// </summary>
    private void ApplyQuote(QuoteInfo quote)
    {
        UpdateBidAskRow(quote);
        RefreshButtonPrices(quote);
        UpdateMaxLots();
        UpdatePriceLimitsFromQuote(quote);
        RequestMarginRefreshOnPriceChange();
    }

    /// <summary>用行情推送的涨跌停价更新价格限制，无效值视为无限制。</summary>
    private void UpdatePriceLimitsFromQuote(QuoteInfo? quote)
    {
        // A null quote clears both limits. Otherwise each side is kept only if IsValidLimitPrice
        // accepts it and is cast to decimal; a rejected side becomes null, meaning unlimited on
        // that side.
        if (quote != null)
        {
            decimal? upperLimit = IsValidLimitPrice(quote.UpperLimitPx) ? (decimal)quote.UpperLimitPx : null;
            decimal? lowerLimit = IsValidLimitPrice(quote.LowerLimitPx) ? (decimal)quote.LowerLimitPx : null;
            _currentPriceLimits = (upperLimit, lowerLimit);
        }
        else
        {
            _currentPriceLimits = (null, null);
        }

        _priceField?.RefreshValidation();
    }
}
