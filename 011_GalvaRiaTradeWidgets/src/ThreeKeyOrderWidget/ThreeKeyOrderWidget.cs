/*
 * Builds a futures order-entry panel with a contract picker, price and quantity inputs, an
 * optional bid/ask row, and a bottom action area with status text. These sit in a two-region host
 * that re-lays itself out whenever its size changes. Contract changes arrive from the picker's
 * ContractSelected event, from the security setter, or from auto-selecting the first held position
 * after an account switch, and each of these goes through OnContractSelected. Quotes come from the
 * global ReadyDataed event, filtered by symbol, and from a per-instance subscription keyed by
 * _quoteSubId; both are posted to the UI thread and applied through ApplyQuote. On an account
 * switch the widget clears margin, requests assets, then posts refreshes of margin, max lots and
 * button labels, each posted callback first checking _isDisposed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.TradeSettings;
using GalvaRia.CompositeControl.TradeControl;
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
using GalvaRia.Trade.Abstractions;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace GalvaRia.Trade.Widgets.ThreeKeyOrderWidget
{
    /// <summary>
    /// 3-Key 下单面板 —— 合约 / 价格 / 手数输入与下单按钮。
    /// 上半区显示盘口和交易字段；下半区显示下单按钮与状态提示。
    /// </summary>
    public partial class ThreeKeyOrderWidget : TradeWidgetBase, IFuturesOrderPanel, ISecuritySettable,
        ISecuritySelectionReceiver, IDiyPanelMenuContributor
    {
        private const double TradeFieldLabelWidth = 64;
        private const double TradeStepperIconSize = 20;
        private const double TitleEntryIconSize = 16;
        private const double TitleEntryButtonBoxSize = 20;
        private const double WideLayoutMinWidth = 600;
        private const double ActionButtonDividerSideGap = 8;
        private const double ActionButtonDividerHeight = 10;
        private const double ActionButtonMinWidth = 64;
        private const string MaxLotsComparisonGlyph = "≦";
        private const double ActionButtonWidthSafetyPadding = 6;
        private const double ActionButtonTextBlockHeight = 24;
        private const double NarrowActionButtonVerticalPadding = 2;
        private const double CommandArrowRightOffset = -4;
        private const double AssetRequestThrottleMilliseconds = 1000;

        private ContractSearchField? _contractField;
        private PriceInputField? _priceField;
        private QtyInputField? _qtyField;

        private TextBlock? _bid1PriceText;
        private TextBlock? _bid1VolumeText;
        private TextBlock? _ask1PriceText;
        private TextBlock? _ask1VolumeText;
        private Border? _bid1VolumeBar;
        private Border? _ask1VolumeBar;
        private TextBlock? _askPriceText;
        private TextBlock? _bidPriceText;
        private TextBlock? _lastPriceText;
        private TextBlock? _buyActionLabelText;
        private TextBlock? _sellActionLabelText;
        private TextBlock? _closeActionLabelText;
        private TextBlock? _closeShortActionLabelText;
        private TextBlock? _buySubText;
        private TextBlock? _sellSubText;
        private TextBlock? _closeSubText;
        private TextBlock? _closeShortSubText;
        private readonly List<FxTextBlock> _actionLabelTextControls = new();
        private readonly List<OrderButtonVisualState> _orderButtonVisualStates = new();
        private bool _isSubTextBaseVisible = true;
        private TextBlock? _statusText;
        private TextBlock? _cmdValText;
        private GalvaRiaIcon? _cmdArrowIcon;
        private NonActivatingPopupHost? _cmdPopup;
        private Border? _cmdCard;
        private Border? _cmdPopupContent;
        private readonly Dictionary<OrderCommand, CommandPopupItem> _commandPopupItems = new();

        private Control? _actionButtonsContainer;
        private Control? _loginButtonContainer;

        // 层级降级用的子区域持有（BuildContent 构建 → ApplyLayout 做 Show/Hide）。
        private Border? _topRegionClip;
        private Border? _bottomRegionClip;
        private StackPanel? _bottomRegionContent;
        private Control? _actionArea;
        private Grid? _tradeFieldsGrid;
        private Control? _instructionField;
        private IConfigAccessor? _configAccessor;
        private bool _tradeSettingsSubscribed;
        private bool _pendingDefaultQuantityRefresh;
        private bool _suppressQuantityValueChanged;
        private long _manualQuantityChangeVersion;
        private int _marginRefreshVersion;
        private int _marginRefreshRunning;
        private int _maxLotsRefreshVersion;
        private int _maxLotsRefreshRunning;
        /// <summary>
        /// Disposal flag read with Volatile.Read; any nonzero value makes posted UI callbacks
        /// return early, because they may run after the widget has been torn down.
        /// </summary>
        private int _isDisposed;
        /// <summary>
        /// Integer flag rather than bool, so it can be read and switched atomically while an order
        /// submission is in progress.
        /// </summary>
        private int _orderSubmissionRunning;

        private ContractInfo? _currentContractInfo;           // 当前合约（含涨跌停价）
        private ContractMargin? _currentMargin;               // 逐单位保证金
        private MarginInfo _currentMarginInfo;                // 当前合约最新保证金
        private (decimal? lower, decimal? upper) _currentPriceLimits;  // (lowerLimit, upperLimit) 当前合约涨跌停价
        private OrderCommand _orderCommand;
        private readonly object _assetRequestLock = new();
        /// <summary>
        /// Account keys are compared ordinally, so two identifiers that differ only in letter case
        /// count as different accounts.
        /// </summary>
        private readonly HashSet<string> _assetRequestingAccounts =
            new(StringComparer.Ordinal);
        private readonly Dictionary<string, DateTime> _lastAssetRequestTimes =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Per-instance GUID in "N" format (32 hex digits, no hyphens), passed to the shared
        /// preview state so Clear and Deactivate only release the preview this widget itself owns.
        /// </summary>
        private readonly string _tradeLinePreviewOwnerId = Guid.NewGuid().ToString("N");
        /// <summary>
        /// Interlocked.Increment on the static seed gives every instance a distinct quote
        /// subscription id, even when instances are created concurrently; the same id is later
        /// passed to QuoteRequestUnSub.
        /// </summary>
        private readonly int _quoteSubId = Interlocked.Increment(ref _subIdSeed);

        /// <summary>
        /// Set only while the security setter pushes an external selection into the contract field,
        /// so that selection is not published back out as a new trade context.
        /// </summary>
        private bool _suppressTradeContextPublish;
        private Control? _bidAskWrapper;
        private bool _showBidAsk;
        private TextBlock? _contractInfoText;
        private AttachedStopOffsetPanel? _attachedStopEditor;
        private bool _attachedStopEnabled;
        private FxButton? _conditionOrderEntryButton;
        private FxButton? _stopOrderEntryButton;
        private StackPanel? _titleEntryOverlay;

        /// <summary>
        /// Looked up on every access and may be null when no preview service is registered, which
        /// is why every caller uses the null-conditional operator.
        /// </summary>
        private ITradeOrderPreviewState? TradeLinePreviewState =>
            ServiceLocator.TryGetService<ITradeOrderPreviewState>();

        private static IConfigAccessor ConfigAccessor =>
            ServiceLocator.GetService<IConfigAccessor>();

        // ---- 层级降级用的子区域 ----
        private Grid? _bidAskGrid;
        private Grid? _volumeBarGrid;
        private Border? _volumeBarTrack;
        private Border? _bid1Card;
        private Border? _ask1Card;
        private Grid? _actionBtnsGrid;
        private StackPanel? _buyCol, _sellCol, _closeCol, _closeShortCol;
        private TextBlock? _closeShortPriceText;

        private double _lastLayoutWidth;
        private double _lastLayoutHeight;
        private OrderEntryLayoutMode? _appliedLayoutMode;
        private int _appliedActionButtonColumnCount;

        private static string ComponentMetricKey(string componentKey, string metricName) =>
            FxComponentThemeTokens.MetricKey(componentKey, metricName);

        /// <summary>
        /// Evaluates a theme metric key to its current numeric value; the Bind* helpers below call
        /// it again each time the token changes.
        /// </summary>
        private static double Metric(string metricKey) => metricKey.EvaluateMetricExpression();

        /// <summary>
        /// Registers a callback that reassigns Height whenever the named token changes, so the
        /// element follows theme switches without being rebuilt.
        /// </summary>
        private static void BindHeightMetric(Layoutable element, string metricKey)
        {
            element.BindThemeTokens(
                () => element.Height = Metric(metricKey),
                metricKey);
        }

        private static void BindWidthMetric(Layoutable element, string metricKey)
        {
            element.BindThemeTokens(
                () => element.Width = Metric(metricKey),
                metricKey);
        }

        /// <summary>
        /// Width and height both come from the single metric, so the element stays square at any
        /// theme size.
        /// </summary>
        private static void BindSquareMetric(Layoutable element, string metricKey)
        {
            element.BindThemeTokens(() =>
            {
                double dimension = Metric(metricKey);
                element.Width = dimension;
                element.Height = dimension;
            }, metricKey);
        }

        /// <summary>
        /// Field height is line height plus top and bottom padding plus top and bottom border; for
        /// example, token values 18, 4 and 1 give 18 + 8 + 2 = 28. All three tokens are listed so
        /// the height is recomputed when any one of them changes.
        /// </summary>
        private static void BindFieldHeight(Layoutable element)
        {
            element.BindThemeTokens(
                () => element.Height = Metric(LineHeightKeys.Height18) +
                                       Metric(ComponentMetricKeys.PaddingMd) * 2 +
                                       Metric(ComponentMetricKeys.BorderSm) * 2,
                LineHeightKeys.Height18,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.BorderSm);
        }

        // 当前合约 Code_F（供按钮构建 OrderCommand）
        // 合约标识仅 (code, exchange)，Security 为运行时查询派生快照。
        private Code_F _currentCode = Code_F.BadValue;

        // 合约选择器 <-> widget Code_F 经 security 属性互读（IFuturesOrderPanel.Security 契约）。
        public Security security
        {
            // Resolves the stored (code, exchange) pair to a Security on each read, returning
            // BadSecurity when no valid contract is set or the lookup yields null.
            get
            {
                if (_currentCode == null || _currentCode.IsBad)
                    return Security.BadSecurity;
                return QuerySupport.ConvertSymbolToSecurity(_currentCode.InstrumentId, _currentCode.Exchange)
                       ?? Security.BadSecurity;
            }
            // Each guard returns silently: bad input, a locked contract field, an empty code, a
            // non-order-entry contract, or the contract that is already current.
            set
            {
                if (Security.IsNullOrBad(value))
                    return;
                // A field locked by its group ignores contracts pushed in from outside.
                if (_contractField is { IsLocked: true })
                    return;

                string instrumentId = value.Code?.ToString() ?? string.Empty;
                if (string.IsNullOrEmpty(instrumentId))
                    return;

                // Symbol matching against the quote cache is case-insensitive, so the cached entry
                // supplies the canonical spelling.
                ContractInfo? contractInfo = FindContractInfoFromQuoteCache(contract =>
                    string.Equals(contract.Symbol, instrumentId, StringComparison.OrdinalIgnoreCase));
                if (!IsOrderEntryContract(value, contractInfo))
                    return;

                // When the cache has an entry, its symbol and exchange are used; otherwise the raw
                // code is paired with the security's market.
                Code_F code = contractInfo is null
                    ? new Code_F(instrumentId, value.Market)
                    : new Code_F(contractInfo.Symbol, contractInfo.Exchange);
                // Re-selecting the current contract would repeat the quote resubscription and all
                // the UI refreshes, so it is skipped.
                if (code == _currentCode)
                    return;

                // The suppress flag covers both SetContract and OnContractSelected, and the
                // finally block clears it even if either call throws.
                try
                {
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

        // 当前 close 按钮方向
        private OrderSide _closeButtonSide = OrderSide.Sell;

        public ThreeKeyOrderWidget(ITrade trade)
            : base(trade) { }

        protected override bool ShowTradeContextGroupBar => false;

        protected override Control BuildContent()
        {
            // Free input is off, so the picker only yields listed contracts, restricted to the
            // product classes allowed for order entry.
            _contractField = new ContractSearchField("合约", showIcon: false, showCloseButton: false, height: 36, allowFreeInput: false, lockedByGroup:true)
            {
                AllowedProductClasses = CreateOrderEntryProductClassSet()
            };
            // Subscribes to a static event, so the handler stays registered for as long as that
            // event holds this instance.
            TradeProductFeatures.VisibleProductsChanged += OnVisibleProductsChanged;

            _priceField = new PriceInputField("价格", 36, 15, 20);
            _qtyField = new QtyInputField("手数");
            // Quantity starts at one lot with one as the floor; fund-percent presets stay off
            // until UpdateLoginState sees a logged-in account.
            _qtyField.Min = 1;
            _qtyField.Value = 1;
            _qtyField.EnableFundPercentPresets = false;
            // The preset lists and the percent-to-lots conversion are supplied as callbacks, so
            // they are computed when the quantity field asks for them.
            _qtyField.QuantityPresetValuesProvider = GetQuantityPresetValues;
            _qtyField.FundPercentPresetValuesProvider = GetFundPercentPresetValues;
            _qtyField.PercentPresetValueResolver = ResolvePercentPresetQty;
            _qtyField.ValueChanged += OnQuantityValueChanged;

            _priceField.ResolveSpecialPrice = ResolveSpecialPrice;
            // The tick size is queried lazily, so price stepping uses whichever contract is
            // current at the time of the click.
            _priceField.MinTickProvider = () => ResolveCurrentMinTick();

            // 合约变化
            _contractField.ContractSelected += OnContractSelected;
            // 价格类型变化
            _priceField.PriceTypeChanged += OnPriceTypeChanged;
            // 编辑价格 → 当前委托单预览跟随
            _priceField.ValueChanged += OnPriceValueChanged;
            // Focusing the price editor claims the shared order-line preview, and losing focus
            // clears only this widget's own entry.
            _priceField.GotEditingFocus += ActivateTradeLinePreview;
            _priceField.LostEditingFocus += () => TradeLinePreviewState?.Clear(_tradeLinePreviewOwnerId);
            // Prices the user enters are checked against the current contract's limit-up and
            // limit-down prices.
            _priceField.PriceValidator = ValidatePriceAgainstLimits;

            _statusText = new FxTextBlock
            {
                IsVisible = false,
                TextWrapping = TextWrapping.Wrap
            };
            _statusText.SetForegroundKey("Brush.DataRise");

            var content = new FxStackPanel { Orientation = Orientation.Vertical };
            content.SetSpacingMetric(ComponentMetricKeys.GapXs);
            // The bid/ask row is always built but starts hidden or shown according to _showBidAsk,
            // so it can be toggled later without rebuilding.
            _bidAskWrapper = BuildBidAskRow();
            _bidAskWrapper.IsVisible = _showBidAsk;
            content.Children.Add(_bidAskWrapper);

            content.Children.Add(BuildTradeFieldsGrid());

            // 止损偏移编辑器挂在交易字段网格之下。
            content.Children.Add(EnsureAttachedStopEditor());

            // Horizontal scrolling is disabled, so fields are measured to the available width
            // while tall content scrolls vertically.
            var topViewer = new FxScrollViewer
            {
                Content = content,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                ShowScrollBarsOnPointerOver = false,
                ClipToBounds = true
            };
            _topRegionClip = new FxBorder { Child = topViewer, ClipToBounds = true };

            _actionArea = BuildActionArea();
            _bottomRegionContent = new FxStackPanel { Orientation = Orientation.Vertical };
            _bottomRegionContent.SetSpacingMetric(ComponentMetricKeys.GapSm);
            _bottomRegionContent.Children.Add(_actionArea);
            _bottomRegionContent.Children.Add(_statusText);
            // Top and bottom regions each get a clipping border, so a region that the host shrinks
            // does not paint outside its bounds.
            _bottomRegionClip = new FxBorder { Child = _bottomRegionContent, ClipToBounds = true };

            // Applies the default price type before any contract is chosen, passing null for the
            // contract.
            ApplyDefaultPriceType(null);

            // 点击面板 → 抢回显示权
            PointerPressed += (_, _) => ActivateTradeLinePreview();
            // When the widget leaves the visual tree, it deactivates its preview owner so a stale
            // preview does not stay active.
            DetachedFromVisualTree += (_, _) => TradeLinePreviewState?.Deactivate(_tradeLinePreviewOwnerId);

            // The host holds exactly two children, the top fields region and the bottom action
            // region, and keeps the top region at least one field tall.
            var host = new OrderEntryAbsorptionPanel { ClipToBounds = true };
            host.Children.Add(_topRegionClip);
            host.Children.Add(_bottomRegionClip);
            // Besides the spacing and margin tokens, the token list includes the three tokens
            // behind EstimateSingleFieldHeight, so MinTopHeight is recomputed when any of them
            // changes.
            host.BindThemeTokens(() =>
            {
                host.Spacing = Metric(s_orderEntryActionGapMetricKey);
                host.MinTopHeight = EstimateSingleFieldHeight();
                host.Margin = new Thickness(
                    Metric(ComponentMetricKeys.MarginMd),
                    Metric(ComponentMetricKeys.MarginSm),
                    Metric(ComponentMetricKeys.MarginMd),
                    Metric(ComponentMetricKeys.MarginMd));
            },
                s_orderEntryActionGapMetricKey,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginSm,
                // TopRegion 最小高度公式依赖的 token。
                LineHeightKeys.Height18,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.BorderSm);
            // Every size change re-runs ApplyLayout; the last width and height are also stored,
            // because UpdateLoginState re-applies the layout with them.
            host.SizeChanged += (_, e) => ApplyLayout(e.NewSize.Width, e.NewSize.Height);

            var card = new FxBorder { Child = host, ClipToBounds = true };
            card.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            card.SetBackgroundKey("Brush.SurfaceSecondary");
            return card;
        }

        protected override async Task OnAccountSwitchedAsync(BrokerAccount? account)
        {
            _statusText.IsVisible = false;
            // Buttons and login prompt are switched first, then the product class set is rebuilt
            // for the new account.
            UpdateLoginState(account is not null);
            if (_contractField is not null)
                _contractField.AllowedProductClasses = CreateOrderEntryProductClassSet();

            // Without an account, margin is cleared right away and the label resets are posted to
            // the UI thread, with nothing requested from the servers.
            if (account is null)
            {
                // 切到无登录账户：清空保证金、重置"最多"、刷新按钮文案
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

            // 清掉上一个账户的保证金，然后向新账户请求资金。
            _currentMargin = null;
            _currentMarginInfo = default;
            // Waits for the asset request on the new account; the dispose check after the await
            // stops further work if the widget was closed during it.
            await Trade.AssetDataCenter.Request(account, "switch", true);
            if (Volatile.Read(ref _isDisposed) != 0)
                return;

            // 已有合约：刷新保证金，并按当前合约重算行情显示与按钮。
            if (_currentCode is not null && !_currentCode.IsBad)
            {
                // The margin fetch is started without awaiting, and the UI refresh posted next
                // runs on its own.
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
            // Checked again after the earlier branch, so this runs only when no valid contract
            // exists.
            if (_currentCode == null || _currentCode.IsBad)
            {
                // 尚无合约：如果持仓表里有仓位，就自动填第一只。
                try
                {
                    // Loads positions for the new account and picks the first whose (symbol,
                    // exchange) passes the order-entry code check.
                    var positions = await Trade.PositionDataCenter.GetAndRequest(account);
                    if (positions is not null && positions.Count > 0)
                    {
                        var firstPos = positions.FirstOrDefault(position =>
                            IsOrderEntryCode(new Code_F(position.Symbol, position.Exchange)));
                        if (firstPos is not null && !string.IsNullOrEmpty(firstPos.Symbol))
                        {
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (Volatile.Read(ref _isDisposed) != 0)
                                    return;
                                // Checked again inside the posted callback, because the user may
                                // have picked a contract between the request and this callback.
                                if (_currentCode != null && !_currentCode.IsBad)
                                    return;
                                var autoSelectCode = new Code_F(firstPos.Symbol, firstPos.Exchange);
                                _contractField?.SetContract(autoSelectCode);
                                OnContractSelected(autoSelectCode);
                            });
                        }
                    }
                }
                catch { }
            }

            // This final refresh is posted in every logged-in path, whether or not a contract was
            // found or auto-selected.
            Dispatcher.UIThread.Post(() =>
            {
                if (Volatile.Read(ref _isDisposed) != 0)
                    return;
                UpdateMaxLots();
                UpdateOrderButtonLabels();
            });
        }

        /// <summary>
        /// Action buttons show only when logged in and are enabled only with a valid contract; the
        /// login prompt is shown in the opposite case. The layout is re-applied with the last known
        /// size, which stays 0 by 0 until the first SizeChanged.
        /// </summary>
        private void UpdateLoginState(bool isLoggedIn)
        {
            UpdateConditionEntryVisibility();
            if (_actionButtonsContainer is not null)
            {
                _actionButtonsContainer.IsVisible = isLoggedIn;
                _actionButtonsContainer.IsEnabled = !_currentCode.IsBad;
            }
            if (_loginButtonContainer is not null) _loginButtonContainer.IsVisible = !isLoggedIn;
            if (_qtyField is not null) _qtyField.EnableFundPercentPresets = isLoggedIn;
            ApplyLayout(_lastLayoutWidth, _lastLayoutHeight);
        }

        /// <summary>
        /// Attaches quote, asset, position, default-quantity and condition-session handlers;
        /// UnsubscribeFromDataEvents detaches each of these.
        /// </summary>
        protected override void SubscribeToDataEvents()
        {
            ServiceLocator.GetService<ITradeQuoteService>().ReadyDataed += OnQuoteReceived;
            Trade.AssetDataCenter.OnAssetInfoChanged += OnAssetInfoChanged;
            Trade.PositionDataCenter.PositionUpdatedNotify += OnPositionDataChanged;
            // 默认数量配置改动
            _configAccessor ??= ServiceLocator.TryGetService<IConfigAccessor>();
            _configAccessor?.Subscribe<TradeSettingsConfig, TradeDefaultQuantitySettings>(settings => settings.DefaultQuantity, OnTradeSettingsChanged);
            // Records whether the default-quantity subscription exists, since the config accessor
            // service may be absent.
            _tradeSettingsSubscribed = _configAccessor is not null;
            // The condition-order service is optional; when it is missing, condition entry
            // visibility is only updated on login changes.
            if (ServiceLocator.TryGetService<ICondiOrderOpService>() is { } condiOpService)
                condiOpService.SessionReady += OnConditionSessionReady;

            // 订阅时若已经有合约（如 Widget 正在重复接入），主动重新订阅一次行情。
            if (_currentCode != null && !_currentCode.IsBad)
            {
                // On re-attach with a contract already chosen, the per-instance quote subscription
                // is set up again, because unsubscribing dropped it.
                ResubscribeContractQuote();
            }
        }

        /// <summary>
        /// Subscribes a single contract under this instance's id; each pushed quote is posted to
        /// the UI thread and goes through the same ApplyQuote path as ReadyDataed quotes.
        /// </summary>
        private void ResubscribeContractQuote()
        {
            var codes = new List<Code_F> { _currentCode };
            ServiceLocator.GetService<ITradeQuoteService>().QuoteRequestSub(_quoteSubId, codes, (symbol, quote) =>
            {
                Dispatcher.UIThread.Post(() =>
                {
                    ApplyQuote(quote);
                });
            });
        }

        protected override void UnsubscribeFromDataEvents()
        {
            ServiceLocator.GetService<ITradeQuoteService>().ReadyDataed -= OnQuoteReceived;
            Trade.AssetDataCenter.OnAssetInfoChanged -= OnAssetInfoChanged;
            Trade.PositionDataCenter.PositionUpdatedNotify -= OnPositionDataChanged;
            _configAccessor?.Unsubscribe<TradeSettingsConfig, TradeDefaultQuantitySettings>(settings => settings.DefaultQuantity, OnTradeSettingsChanged);
            _tradeSettingsSubscribed = false;
            if (ServiceLocator.TryGetService<ICondiOrderOpService>() is { } condiOpService)
                condiOpService.SessionReady -= OnConditionSessionReady;
            // Cancels the per-instance subscription by id, which covers the contract registered in
            // ResubscribeContractQuote.
            ServiceLocator.GetService<ITradeQuoteService>().QuoteRequestUnSub(_quoteSubId);
        }

        /// <summary>
        /// Reacts only to sessions of the account currently shown, and updates visibility on the UI
        /// thread because the event may be raised elsewhere.
        /// </summary>
        private void OnConditionSessionReady(BrokerAccount account)
        {
            if (account is null || CurrentAccount is null ||
                !account.Equals(CurrentAccount))
            {
                return;
            }

            Dispatcher.UIThread.Post(UpdateConditionEntryVisibility);
        }

        /// <summary>
        /// Handles the global quote stream, so every symbol arrives here and has to be filtered.
        /// </summary>
        private void OnQuoteReceived(string symbol, QuoteInfo quote)
        {
            // With no valid current contract, every incoming quote is dropped.
            if (_currentCode == null || _currentCode.IsBad)
                return;

            // 已选合约时仅接对应 symbol 的报价；未选时沿当前合约接。
            var selectedCode = _contractField?.SelectedContract;
            // A valid contract in the picker takes precedence over _currentCode for matching; the
            // comparison ignores case, so "ab01" matches "AB01".
            if (selectedCode is not null && !selectedCode.IsBad)
            {
                if (!string.Equals(symbol, selectedCode.InstrumentId, StringComparison.OrdinalIgnoreCase))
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
        /// Runs on the UI thread in a fixed order: the bid/ask row and button prices first, then
        /// max lots, then the price limits taken from the quote, and finally a margin refresh if
        /// the price change calls for one.
        /// </summary>
        private void ApplyQuote(QuoteInfo? quote)
        {
            UpdateBidAskRow(quote);
            RefreshButtonPrices(quote);
            UpdateMaxLots();  // 行情到达后重算最多可开手数
            UpdatePriceLimitsFromQuote(quote);  // 从行情取涨跌停价
            RequestMarginRefreshOnPriceChange();
        }
    }
}
