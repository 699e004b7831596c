/*
 * Shows a small header with the current or remembered trading account, and a light-dismiss popup
 * that lists live accounts first and history records after them, each with a delete button, plus
 * an add button. Two pieces of state drive it: _currentAccount, a live account, and
 * _selectedAccountKey, a company|counter|account key for a remembered history record.
 * RefreshHeader reconciles both against the caller manager's live list and the history config
 * before every header repaint. Choosing a history row opens a password window, or for the
 * MoNiCompanyId company logs in directly through the trade login service. Opened login windows are
 * tracked, so IsTradeLoginActive and TradeLoginStateChanged follow them, and a reported login
 * success becomes the current account and raises AccountSwitched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Trade;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.TradeLogin
{
    /// <summary>
    /// Implements IDisposable only to end event subscriptions and clear its own events. Dispose
    /// leaves the visual tree in place, and after it neither Loaded nor AttachEvents subscribes
    /// again, even if the control is loaded again.
    /// </summary>
    public class TradeAccountSwitcherControl : UserControl, IDisposable
    {
        private static readonly Thickness s_defaultHeaderBorderThickness = new(0);
        /// <summary>
        /// The header's left padding uses the small padding metric and its right padding the medium
        /// one; see the SetPaddingMetrics call in BuildRoot.
        /// </summary>
        private static readonly string s_headerPaddingLeftMetricKey = ComponentMetricKeys.PaddingSm;

        /// <summary>
        /// When true, the control never adopts a live account on its own.
        /// SyncCurrentAccountWithLiveAccounts stops after dropping a stale current account,
        /// DeleteAndSwitch picks no replacement, and ApplyLoginSuccess skips SetCurrentAccount on
        /// the caller manager. The account shown is then only one assigned to CurrentAccount or one
        /// produced by a login through this control.
        /// </summary>
        public bool IsStandaloneMode { get; set; } = false;

        private string _headerBackgroundKey = "Brush.Transparent";
        public string HeaderBackgroundKey
        {
            get => _headerBackgroundKey;
            set
            {
                // Null, empty or whitespace falls back to the transparent brush key.
                // ApplyHeaderState reapplies the stored key on every header refresh, so the value
                // survives later repaints.
                _headerBackgroundKey = string.IsNullOrWhiteSpace(value)
                    ? "Brush.Transparent"
                    : value;

                // The border is created in the constructor, so this check only matters if the
                // setter runs before BuildRoot has finished.
                if (_headerBorder is null)
                {
                    return;
                }

                _headerBorder.SetBackgroundKey(_headerBackgroundKey);
            }
        }

        private Thickness _headerBorderThickness = s_defaultHeaderBorderThickness;
        public Thickness HeaderBorderThickness
        {
            get => _headerBorderThickness;
            set
            {
                // The setter writes the border at once, even while the popup is open and
                // SetHeaderPopupState has forced a 1 px border. The popup's Closed handler
                // restores this stored value.
                _headerBorderThickness = value;
                if (_headerBorder is not null)
                {
                    _headerBorder.BorderThickness = _headerBorderThickness;
                }
            }
        }

        private double _headerMinWidth = 152.0;
        public double HeaderMinWidth
        {
            get => _headerMinWidth;
            set
            {
                // Zero or negative values reset to the default. For example, setting -5 stores
                // 152.
                _headerMinWidth = value <= 0 ? 152.0 : value;
                if (_headerBorder is not null)
                {
                    _headerBorder.MinWidth = _headerMinWidth;
                }
            }
        }

        private double _headerLabelMaxWidth = 180.0;
        public double HeaderLabelMaxWidth
        {
            get => _headerLabelMaxWidth;
            set
            {
                // Zero or negative values reset to 180. The cap only applies while the status dot
                // is visible, which is when an account record is shown. The placeholder text with
                // no account stays unlimited, matching ApplyHeaderState.
                _headerLabelMaxWidth = value <= 0 ? 180.0 : value;
                if (_headerLabel is not null)
                {
                    _headerLabel.MaxWidth = _headerDot?.IsVisible == true
                        ? _headerLabelMaxWidth
                        : double.PositiveInfinity;
                }
            }
        }

        /// <summary>
        /// Raised when the user picks a live row, after a successful login through this control,
        /// when deleting the current account promotes another live account, and when a load or
        /// login-change refresh changes _currentAccount. On that last path the argument can be null
        /// if the current account disappeared.
        /// </summary>
        public event Action<BrokerAccount> AccountSwitched;
        /// <summary>
        /// Raised only when the deleted row's account was known to the caller manager and has just
        /// been logged out. Deleting a record that exists only in history does not raise it.
        /// </summary>
        public event Action<BrokerAccount> AccountRemoved;

        /// <summary>
        /// The setter stores the account without checking the live list. RefreshHeader then runs
        /// SyncCurrentAccountWithLiveAccounts, which clears it if the caller manager does not list
        /// it, and outside standalone mode may pick another live account. Assigning null keeps the
        /// previous _selectedAccountKey, so the header can fall back to that remembered record.
        /// </summary>
        public BrokerAccount CurrentAccount
        {
            get => _currentAccount;
            set
            {
                _currentAccount = value;
                if (value != null)
                {
                    _selectedAccountKey = BuildAccountKey(value);
                }
                RefreshHeader();
            }
        }

        /// <summary>
        /// Unlike IsTradeLoginActive, this also counts the open popup. Opening or closing the popup
        /// does not raise TradeLoginStateChanged, so that event does not announce popup changes.
        /// </summary>
        public bool IsTradeInteractionActive
        {
            get
            {
                return _isTradeInteractionOpening || _popup?.IsOpen == true || _activeTradeLoginWindow?.IsVisible == true;
            }
        }

        public bool IsTradeLoginActive
        {
            get
            {
                return _isTradeInteractionOpening || _activeTradeLoginWindow?.IsVisible == true;
            }
        }

        /// <summary>
        /// Raised when SetTradeLoginOpening actually flips the opening flag and whenever a tracked
        /// login window is cleared. Handlers need to read IsTradeLoginActive or
        /// IsTradeInteractionActive again to learn the new state.
        /// </summary>
        public event EventHandler TradeLoginStateChanged;

        /// <summary>
        /// Fixed pixel sizes for the menu and header. The list's ScrollViewer has MaxHeight 200 and
        /// no padding, so five full 34 px rows fit before the vertical scroll bar appears.
        /// </summary>
        private const double AccountMenuWidth = 322;
        private const double PopupRowHeight = 34;
        private const double PopupAddButtonHeight = 24;
        private const double PopupActionIconSize = 12;
        private const double PopupDeleteHitSize = 20;
        private const double PopupMaxHeight = 200;
        private const double HeaderHeight = 26;

        /// <summary>
        /// Accounts with this company id get a fixed label instead of a counter name, and their
        /// history login skips the password window by logging in with the constant below.
        /// </summary>
        private const string MoNiCompanyId = "MoNiSDK";
        private const string MoNiDefaultPassword = "000000";

        private Canvas _headerDot;
        private TextBlock _headerLabel;
        private Border _headerBorder;
        private GalvaRiaIcon _headerAddIcon;
        private GalvaRiaIcon _headerArrowIcon;
        private Popup _popup;
        /// <summary>
        /// _isTradeInteractionOpening covers the gap between ShowWindow starting and a window being
        /// tracked. _activeTradeLoginWindow is the single login window whose Closed and
        /// LoginSuccess events this control listens to.
        /// </summary>
        private bool _isTradeInteractionOpening;
        private Window _activeTradeLoginWindow;
        private StackPanel _listPanel;
        private ScrollViewer _scroll;
        /// <summary>
        /// Both are resolved once in the constructor and may be null. Every use of _callerManager
        /// is null-conditional, so without a trade service the live list is empty and only history
        /// records appear.
        /// </summary>
        private readonly ITradeCallerManager _callerManager;
        private readonly ITrade _tradeService;

        private BrokerAccount _currentAccount;
        /// <summary>
        /// The delegates are kept so DetachEvents can remove the same instances. Both post to the
        /// UI thread, so the refresh runs there whatever thread raises the event, and it runs after
        /// the raising call has returned.
        /// </summary>
        private readonly Action<bool> _onHistoryChanged;
        private readonly Action<BrokerAccount, bool> _onAccountLoginChanged;
        /// <summary>
        /// Guards against double subscription, because AttachEvents runs both in the constructor
        /// and on every Loaded.
        /// </summary>
        private bool _eventsAttached;
        private bool _disposed;
        /// <summary>
        /// Ordinal company|counter|account key of the remembered history record. It picks the
        /// header text when no live account is current and highlights the matching history row. It
        /// is cleared when that record is deleted or when no account and no history remain.
        /// </summary>
        private string _selectedAccountKey;

        /// <summary>
        /// The visual tree is built before the handlers exist, and the RefreshHeader inside
        /// BuildRoot already reads live accounts and history. Events are attached at once, so a
        /// control that is never loaded still follows changes. Loaded re-subscribes after an
        /// Unloaded detach and re-syncs the header.
        /// </summary>
        public TradeAccountSwitcherControl()
        {
            ThemeMetricAutoBinder.EnableFor(this);
            _tradeService = ServiceLocator.GetService<ITrade>();
            _callerManager = _tradeService?.TradeCallerManagerService;

            Content = BuildRoot();

            // The flag carried by the history notification is ignored; the posted refresh reads
            // the history config again.
            _onHistoryChanged = _ => Dispatcher.UIThread.Post(RefreshAfterAccountHistoryChanged);
            // A login change can add or remove live accounts, so the header is reconciled first.
            // AccountSwitched is raised only if the reconciled current account differs from the
            // one before. An open menu is rebuilt here; a closed one is rebuilt by TogglePopup
            // when it next opens.
            _onAccountLoginChanged = (_, __) => Dispatcher.UIThread.Post(() =>
            {
                var previous = _currentAccount;
                RefreshHeader();
                if (previous != _currentAccount)
                {
                    AccountSwitched?.Invoke(_currentAccount);
                }
                if (_popup?.IsOpen == true)
                {
                    RefreshPopup();
                }
            });

            AttachEvents();

            Loaded += (_, _) =>
            {
                // Loaded can fire again after Dispose. Returning here keeps a disposed control
                // from re-syncing the header and comparing accounts.
                if (_disposed)
                {
                    return;
                }

                // Re-subscribes after an earlier Unloaded, then reconciles, because live accounts
                // may have changed while the handlers were detached.
                AttachEvents();
                var previous = _currentAccount;
                RefreshHeader();
                if (previous != _currentAccount)
                {
                    AccountSwitched?.Invoke(_currentAccount);
                }
            };

            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// Unloading drops the subscriptions and forgets the tracked login window without closing
        /// it. The window stays open, but its LoginSuccess no longer reaches this control.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            DetachEvents();
        }

        private void AttachEvents()
        {
            // Refuses after Dispose, so a reload cannot bring back subscriptions that Dispose
            // removed.
            if (_disposed || _eventsAttached)
            {
                return;
            }

            // The history source is subscribed even when no trade service exists, so history-only
            // display still updates.
            TradeAccountSelectManager.IsChangedEvent += _onHistoryChanged;
            if (_callerManager != null)
            {
                _callerManager.AccountLoginChanged += _onAccountLoginChanged;
            }

            _eventsAttached = true;
        }

        private void DetachEvents()
        {
            if (!_eventsAttached)
            {
                return;
            }

            TradeAccountSelectManager.IsChangedEvent -= _onHistoryChanged;
            if (_callerManager != null)
            {
                _callerManager.AccountLoginChanged -= _onAccountLoginChanged;
            }

            _eventsAttached = false;
            // The opening flag is reset directly here, so no TradeLoginStateChanged is raised for
            // it.
            if (_activeTradeLoginWindow != null)
            {
                DetachTradeLoginWindowHandlers(_activeTradeLoginWindow);
                _activeTradeLoginWindow = null;
                _isTradeInteractionOpening = false;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set before detaching, so Loaded and AttachEvents become no-ops from here on. Only
            // the two account events are cleared; TradeLoginStateChanged keeps its subscribers.
            _disposed = true;
            DetachEvents();
            Unloaded -= OnUnloaded;
            AccountSwitched = null;
            AccountRemoved = null;
        }

        /// <summary>
        /// Header columns in order: status dot, account label, add icon (shown only with no
        /// account) and caret (shown only with an account); ApplyHeaderState toggles them.
        /// BuildPopup must run after _headerBorder exists, because the popup uses it as
        /// PlacementTarget. The popup is added to the same root panel as the header.
        /// </summary>
        private Control BuildRoot()
        {
            _headerDot = BuildStatusIcon(isLoggedIn: false);
            _headerDot.VerticalAlignment = VerticalAlignment.Center;

            // Placeholder text. RefreshHeader replaces it before the constructor returns, and it
            // uses the same text when there is neither a live account nor history.
            _headerLabel = new FxTextBlock { Text = "请添加期货账户" };
            _headerLabel.VerticalAlignment = VerticalAlignment.Center;
            _headerLabel.TextTrimming = TextTrimming.CharacterEllipsis;
            _headerLabel.SetForegroundKey("Brush.TextPrimary");
            _headerLabel.SetFontSizeKey(FontKeys.Smallest);

            _headerAddIcon = new GalvaRiaIcon(FigmaIconKeys.CommonAdd24, "Brush.IconSecondary", "Brush.IconSecondary");
            _headerAddIcon.Width = PopupActionIconSize;
            _headerAddIcon.Height = PopupActionIconSize;
            _headerAddIcon.VerticalAlignment = VerticalAlignment.Center;
            _headerAddIcon.HorizontalAlignment = HorizontalAlignment.Center;
            _headerAddIcon.Margin = new Thickness(8, 0, 0, 0);

            _headerArrowIcon = new GalvaRiaIcon(FigmaIconKeys.FillCaretDown24, "Brush.IconSecondary", "Brush.IconSecondary");
            _headerArrowIcon.Width = PopupActionIconSize;
            _headerArrowIcon.Height = PopupActionIconSize;
            _headerArrowIcon.VerticalAlignment = VerticalAlignment.Center;
            _headerArrowIcon.HorizontalAlignment = HorizontalAlignment.Center;
            _headerArrowIcon.Margin = new Thickness(4, 0, 0, 0);

            var content = new FxGrid
            {
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto")
            };
            Grid.SetColumn(_headerDot, 0);
            Grid.SetColumn(_headerLabel, 1);
            Grid.SetColumn(_headerAddIcon, 2);
            Grid.SetColumn(_headerArrowIcon, 3);
            content.Children.Add(_headerDot);
            content.Children.Add(_headerLabel);
            content.Children.Add(_headerAddIcon);
            content.Children.Add(_headerArrowIcon);

            _headerBorder = new FxBorder
            {
                Height = HeaderHeight,
                MinWidth = _headerMinWidth,
                BorderThickness = _headerBorderThickness,
                Child = content,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            _headerBorder.SetBackgroundKey(_headerBackgroundKey);
            _headerBorder.SetBorderBrushKey("Brush.Border04");
            _headerBorder.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            _headerBorder.SetPaddingMetrics(s_headerPaddingLeftMetricKey, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingNone);

            // Tapping the header toggles the menu, or opens the add-account window when there is
            // nothing to list.
            _headerBorder.Tapped += (_, _) => TogglePopup();

            BuildPopup();
            RefreshHeader();

            var root = new FxPanel();
            root.Children.Add(_headerBorder);
            root.Children.Add(_popup);
            return root;
        }

        /// <summary>
        /// The menu is a scrollable list capped at PopupMaxHeight, followed by the add button.
        /// RefreshPopup fills _listPanel and hides the scroll viewer when it has no rows.
        /// </summary>
        private void BuildPopup()
        {
            _listPanel = new FxStackPanel { Orientation = Orientation.Vertical };
            _listPanel.SetBackgroundKey("Brush.SurfaceTertiary");

            _scroll = new FxScrollViewer
            {
                MaxHeight = PopupMaxHeight,
                MinHeight = 0,
                Padding = new Thickness(0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _listPanel
            };
            _scroll.SetBackgroundKey("Brush.SurfaceTertiary");

            var addButton = new FxBorder
            {
                Height = PopupAddButtonHeight,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            ApplyPopupButtonBackground(addButton, "Brush.SurfaceButtonBase");
            addButton.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            addButton.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingNone);
            addButton.Child = BuildAddAccountContent();
            // Button states: pointer enter shows the active brush, press shows the hover brush,
            // release returns to active, and exit returns to the base brush.
            addButton.PointerEntered += (_, _) => ApplyPopupButtonBackground(addButton, "Brush.SurfaceActive");
            addButton.PointerPressed += (_, _) => ApplyPopupButtonBackground(addButton, "Brush.SurfaceHover");
            addButton.PointerReleased += (_, _) => ApplyPopupButtonBackground(addButton, "Brush.SurfaceActive");
            addButton.PointerExited += (_, _) => ApplyPopupButtonBackground(addButton, "Brush.SurfaceButtonBase");
            addButton.Tapped += (_, _) =>
            {
                // The menu is closed before the add window opens, so both are never shown
                // together.
                _popup.IsOpen = false;
                OpenAddAccountWindow();
            };
            var addButtonContainer = new FxBorder
            {
                Child = addButton
            };
            addButtonContainer.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);

            var menuContent = new FxStackPanel { Orientation = Orientation.Vertical };
            menuContent.SetBackgroundKey("Brush.SurfaceTertiary");
            menuContent.Children.Add(_scroll);
            menuContent.Children.Add(addButtonContainer);

            var menu = new FxBorder
            {
                Width = AccountMenuWidth,
                Child = menuContent
            };
            menu.SetBackgroundKey("Brush.SurfaceTertiary");
            menu.SetBorderBrushKey("Brush.Border12");
            menu.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            menu.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            menu.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm);
            menu.SetShadowMetrics("ShadowLgColor", ComponentMetricKeys.ShadowLgOffsetY, ComponentMetricKeys.ShadowMdBlur);

            _popup = new FxPopup
            {
                PlacementTarget = _headerBorder,
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                VerticalOffset = ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.MarginSm),
                IsLightDismissEnabled = true,
                Child = menu
            };
            // Opened and Closed drive the header border highlight. Closed also fires when light
            // dismiss closes the popup, so the highlight is removed in that case too.
            _popup.Opened += (_, _) => SetHeaderPopupState(true);
            _popup.Closed += (_, _) => SetHeaderPopupState(false);
        }

        /// <summary>
        /// The list is rebuilt on every open, because the event handlers only refresh a popup that
        /// is already open. With nothing to list, a tap goes straight to the add-account window
        /// instead of opening an empty menu.
        /// </summary>
        private void TogglePopup()
        {
            if (_popup.IsOpen)
            {
                _popup.IsOpen = false;
                return;
            }

            if (!HasAnyAccountToShow())
            {
                OpenAddAccountWindow();
                return;
            }

            RefreshPopup();
            _popup.IsOpen = true;
        }

        private void SetHeaderPopupState(bool isOpen)
        {
            if (_headerBorder is null)
            {
                return;
            }

            // While the menu is open the border is forced to 1 px with the active brush. Closing
            // restores the configured HeaderBorderThickness and the default border brush.
            _headerBorder.BorderThickness = isOpen ? new Thickness(1) : _headerBorderThickness;
            _headerBorder.SetBorderBrushKey(isOpen ? "Brush.BorderActive" : "Brush.Border04");
        }

        /// <summary>
        /// Counts only the current account and history records. Live accounts that are not current
        /// are not examined here.
        /// </summary>
        private bool HasAnyAccountToShow()
        {
            return _currentAccount != null ||
                   TradeAccountSelectManager.HistroyLoginConfig?.SettingAccounts?.ToList()?.Count > 0;
        }

        /// <summary>
        /// Runs on the UI thread through the posted history handler. The menu closes when nothing
        /// is left to show; otherwise it is rebuilt if open.
        /// </summary>
        private void RefreshAfterAccountHistoryChanged()
        {
            RefreshHeader();
            SynchronizeAccountMenu(HasAnyAccountToShow());
        }

        private void SynchronizeAccountMenu(bool hasAnyAccount)
        {
            if (!hasAnyAccount)
            {
                _popup.IsOpen = false;
                return;
            }

            if (_popup.IsOpen)
            {
                RefreshPopup();
            }
        }

        /// <summary>
        /// Header priority is: the live current account with a logged-in dot; then the history
        /// record chosen by ResolveSelectedHistoryAccount with a logged-out dot, whose key becomes
        /// the remembered selection; then the placeholder with the add icon. Example: no live
        /// accounts, history [A, B] and _selectedAccountKey equal to B's key gives a header showing
        /// B.
        /// </summary>
        private void RefreshHeader()
        {
            // Must run first, because everything below branches on the reconciled _currentAccount.
            SyncCurrentAccountWithLiveAccounts();

            if (_currentAccount != null)
            {
                ApplyHeaderState(GetAccountDisplayName(_currentAccount), true, true);
                return;
            }

            var accounts = TradeAccountSelectManager.HistroyLoginConfig?.SettingAccounts?.ToList();
            if (accounts?.Count > 0)
            {
                var selectedAccount = ResolveSelectedHistoryAccount(accounts);
                if (selectedAccount != null)
                {
                    _selectedAccountKey = BuildAccountKey(selectedAccount);
                    ApplyHeaderState(GetHistoryAccountDisplayName(selectedAccount), true, false);
                    return;
                }

                ApplyHeaderState(GetHistoryAccountDisplayName(accounts[0]), true, false);
                return;
            }

            // With nothing to show, the remembered selection is dropped along with the header
            // text.
            _selectedAccountKey = null;
            ApplyHeaderState("请添加期货账户", false, false);
        }

        /// <summary>
        /// hasAccountRecord switches between the account layout and the empty layout. The account
        /// layout has the dot, a capped label with a left margin, the caret and the Smaller font.
        /// The empty layout has the add icon, an uncapped label and the Smallest font. isLoggedIn
        /// only changes the dot's appearance.
        /// </summary>
        private void ApplyHeaderState(string text, bool hasAccountRecord, bool isLoggedIn)
        {
            if (_headerLabel is null)
            {
                return;
            }

            _headerLabel.Text = text;
            _headerLabel.MaxWidth = hasAccountRecord
                ? _headerLabelMaxWidth
                : double.PositiveInfinity;
            _headerLabel.Margin = hasAccountRecord ? new Thickness(4, 0, 0, 0) : new Thickness(0);
            _headerBorder?.SetBackgroundKey(_headerBackgroundKey);
            _headerLabel.SetFontSizeKey(hasAccountRecord ? FontKeys.Smaller : FontKeys.Smallest);

            if (_headerDot is not null)
            {
                _headerDot.IsVisible = hasAccountRecord;
                UpdateStatusIcon(_headerDot, isLoggedIn);
            }

            if (_headerAddIcon is not null)
            {
                _headerAddIcon.IsVisible = !hasAccountRecord;
            }

            if (_headerArrowIcon is not null)
            {
                _headerArrowIcon.IsVisible = hasAccountRecord;
            }
        }

        /// <summary>
        /// A current account still in the caller manager's list is kept. Otherwise it is cleared
        /// and, outside standalone mode, replaced by the manager's current account if that one is
        /// live, or else by the first live account. Example: live [X, Y], manager current Y and
        /// _currentAccount Z no longer listed makes Y current. Membership uses Contains, so it
        /// follows BrokerAccount's equality.
        /// </summary>
        private void SyncCurrentAccountWithLiveAccounts()
        {
            // Null entries are filtered out here, so liveAccounts[0] below is never null.
            var liveAccounts = _callerManager?.GetAccounts()?
                .Where(a => a is not null)
                .ToList() ?? new List<BrokerAccount>();

            if (_currentAccount != null)
            {
                if (liveAccounts.Contains(_currentAccount))
                {
                    return;
                }

                _currentAccount = null;
            }

            if (liveAccounts.Count == 0)
            {
                return;
            }

            // In standalone mode a cleared account stays cleared, and the header falls back to
            // history.
            if (IsStandaloneMode)
            {
                return;
            }

            var managerCurrent = _callerManager?.CurrentAccount;
            if (managerCurrent != null && liveAccounts.Contains(managerCurrent))
            {
                _currentAccount = managerCurrent;
                return;
            }

            _currentAccount = liveAccounts[0];
        }

        /// <summary>
        /// Rows are rebuilt from scratch in three passes: the current account (active, logged in),
        /// the other live accounts, then history records without duplicates. The rendered set of
        /// company|counter|account keys ensures a record that is already live appears only once, as
        /// its live row. Example: current A, live [A, B] and history [B, C, C] give rows A
        /// (active), B and C.
        /// </summary>
        private void RefreshPopup()
        {
            _listPanel.Children.Clear();
            var rendered = new HashSet<string>();

            if (_currentAccount != null)
            {
                var ba = _currentAccount;
                var key = AccKey(ba.CompanyID, ba.CounterID.ToString(), ba.AccountID);
                rendered.Add(key);
                _listPanel.Children.Add(BuildAccountRow(
                    GetAccountDisplayName(ba),
                    isLoggedIn: true,
                    isActive: true,
                    onSelect: () => _popup.IsOpen = false,
                    onDelete: () => DeleteAndSwitch(ba, null)));
            }

            var liveAccounts = _callerManager?.GetAccounts()?.ToList() ?? new List<BrokerAccount>();
            foreach (var ba in liveAccounts)
            {
                // This list is not filtered like the one in SyncCurrentAccountWithLiveAccounts, so
                // null entries are skipped here.
                if (ba == null)
                {
                    continue;
                }

                var key = AccKey(ba.CompanyID, ba.CounterID.ToString(), ba.AccountID);
                if (rendered.Contains(key))
                {
                    continue;
                }

                rendered.Add(key);
                var capturedAccount = ba;
                _listPanel.Children.Add(BuildAccountRow(
                    GetAccountDisplayName(ba),
                    isLoggedIn: true,
                    isActive: false,
                    onSelect: () =>
                    {
                        _popup.IsOpen = false;
                        // Assigning CurrentAccount updates the remembered key and the header
                        // before AccountSwitched is raised. The caller manager's own current
                        // account is not changed here.
                        CurrentAccount = capturedAccount;
                        AccountSwitched?.Invoke(capturedAccount);
                    },
                    onDelete: () => DeleteAndSwitch(ba, null)));
            }

            var histAccounts = TradeAccountSelectManager.HistroyLoginConfig?.SettingAccounts?.ToList() ?? new List<SettingAccount>();
            // GroupBy keeps the first occurrence of each company, counter and account triple, so
            // list order decides which duplicate's fields are used.
            var deduped = histAccounts
                .GroupBy(a => new { a.CompanyID, a.CounterID, a.Account })
                .Select(g => g.First())
                .ToList();

            foreach (var acc in deduped)
            {
                var key = AccKey(acc.CompanyID, acc.CounterID.ToString(), acc.Account);
                if (rendered.Contains(key))
                {
                    continue;
                }

                // Ordinal comparison on the composed key. Only the record matching the remembered
                // selection gets the active background.
                var isSelectedHistoryAccount = string.Equals(key, _selectedAccountKey, StringComparison.Ordinal);

                var display = GetHistoryAccountDisplayName(acc);
                var capturedAcc = acc;
                // This BrokerAccount is built from the record's fields so DeleteAndSwitch can
                // compare it with the current account and ask the caller manager about it. The
                // record is passed as well, so the history deletion uses its exact fields.
                var ba = new BrokerAccount(acc.CompanyID, acc.CounterID, acc.Account);
                _listPanel.Children.Add(BuildAccountRow(
                    display,
                    isLoggedIn: false,
                    isActive: isSelectedHistoryAccount,
                    onSelect: () =>
                    {
                        _popup.IsOpen = false;
                        // The key is remembered before the login attempt. Later header refreshes
                        // therefore resolve to this record even if the login fails or its window
                        // is cancelled.
                        _selectedAccountKey = key;
                        LoginHistoryAccountOrAdd(capturedAcc);
                    },
                    onDelete: () => DeleteAndSwitch(ba, capturedAcc)));
            }

            var hasRows = _listPanel.Children.Count > 0;
            // With no rows the scroll viewer is hidden, so only the add button remains.
            _scroll.IsVisible = hasRows;
        }

        /// <summary>
        /// Shared identity key for live accounts and history records. For example, company "C1",
        /// counter 3 and account "1001" give "C1|3|1001".
        /// </summary>
        private static string AccKey(string companyId, string counterId, string accountId)
        {
            return $"{companyId}|{counterId}|{accountId}";
        }

        private static string BuildAccountKey(BrokerAccount account)
        {
            if (account == null)
            {
                return string.Empty;
            }

            return AccKey(account.CompanyID, account.CounterID.ToString(), account.AccountID);
        }

        /// <summary>
        /// BrokerAccount supplies AccountID and SettingAccount supplies Account. Both overloads
        /// produce the same format, so a live account and its history record compare equal.
        /// </summary>
        private static string BuildAccountKey(SettingAccount account)
        {
            if (account == null)
            {
                return string.Empty;
            }

            return AccKey(account.CompanyID, account.CounterID.ToString(), account.Account);
        }

        /// <summary>
        /// The flags are read before logout and history deletion touch the lists. The history
        /// record is deleted by the stored record's fields when a history row was used, otherwise
        /// by the live account's fields. Removing the current account switches to the first account
        /// GetAccounts now returns outside standalone mode, or falls back to the history or empty header. With no current
        /// account the header is recomputed. The menu then closes if nothing is left, or is rebuilt
        /// if it is open.
        /// </summary>
        private void DeleteAndSwitch(BrokerAccount ba, SettingAccount acc)
        {
            var wasCurrentSelected = _currentAccount != null && _currentAccount.Equals(ba);
            var wasNoCurrentAccount = _currentAccount == null;
            var deletedAccountKey = BuildAccountKey(ba);

            // Only accounts the caller manager knows are logged out. Deleting a history row for an
            // account that is not logged in changes only the history config.
            if (_callerManager?.Exists(ba) == true)
            {
                _callerManager?.Logout(ba);
                AccountRemoved?.Invoke(ba);
            }

            TradeAccountSelectManager.DeleteHistoryConfig(
                acc?.CompanyID ?? ba.CompanyID,
                acc?.CounterID.ToString() ?? ba.CounterID.ToString(),
                acc?.Account ?? ba.AccountID);

            // Forgetting the key lets header resolution fall back to the current record or the
            // first remaining one.
            if (string.Equals(_selectedAccountKey, deletedAccountKey, StringComparison.Ordinal))
            {
                _selectedAccountKey = null;
            }

            if (wasCurrentSelected)
            {
                _currentAccount = null;
                var firstLive = IsStandaloneMode ? null : _callerManager?.GetAccounts()?.FirstOrDefault();
                if (firstLive != null)
                {
                    // Assigning through the property also sets the remembered key and refreshes
                    // the header before AccountSwitched is raised.
                    CurrentAccount = firstLive;
                    AccountSwitched?.Invoke(firstLive);
                }
                else
                {
                    RefreshHeader();
                }
            }
            else if (wasNoCurrentAccount)
            {
                RefreshHeader();
            }

            SynchronizeAccountMenu(HasAnyAccountToShow());
        }

        /// <summary>
        /// Builds one menu row: status dot, a name trimmed with an ellipsis, and an optional delete
        /// button. A tap anywhere on the row calls onSelect, and the delete button calls onDelete.
        /// </summary>
        private Control BuildAccountRow(string displayName, bool isLoggedIn, bool isActive, Action onSelect, Action onDelete)
        {
            var row = new FxBorder
            {
                Height = PopupRowHeight,
                Cursor = new Cursor(StandardCursorType.Hand)
            };
            row.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);

            // Active rows rest on the hover brush, so they show no change on hover or press. Other
            // rows go from transparent to the hover brush and back on exit.
            var normalBackgroundKey = isActive ? "Brush.SurfaceHover" : "Brush.Transparent";
            var hoverBackgroundKey = "Brush.SurfaceHover";

            ApplyPopupRowBackground(row, normalBackgroundKey);

            var content = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var dot = BuildStatusIcon(isLoggedIn);
            dot.Margin = new Thickness(0, 0, 4, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(dot, 0);

            var name = new FxTextBlock
            {
                Text = displayName,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = ThemeMetricExtension.EvaluateMetricExpression(LineHeightKeys.Height18),
                FontWeight = FontWeight.Normal
            };
            name.SetForegroundKey("Brush.TextPrimary");
            name.SetFontSizeKey(FontKeys.Smaller);
            // Tooltips are removed from the row and the name and kept closed on pointer enter, so
            // a trimmed name shows no tooltip.
            ToolTip.SetTip(row, null);
            ToolTip.SetIsOpen(row, false);
            ToolTip.SetTip(name, null);
            ToolTip.SetIsOpen(name, false);
            Grid.SetColumn(name, 1);

            content.Children.Add(dot);
            content.Children.Add(name);

            if (onDelete != null)
            {
                var deleteButton = new FxButton
                {
                    Variant = GalvaRiaButtonVariant.Ghost,
                    IconKey = FigmaIconKeys.CommonDelete24,
                    IconSize = PopupActionIconSize,
                    Width = PopupDeleteHitSize,
                    Height = PopupDeleteHitSize,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0)
                };
                deleteButton.Click += (_, e) =>
                {
                    e.Handled = true;
                    onDelete();
                };
                Grid.SetColumn(deleteButton, 2);
                content.Children.Add(deleteButton);
            }

            row.Child = content;

            row.PointerEntered += (_, _) =>
            {
                ToolTip.SetIsOpen(row, false);
                ToolTip.SetIsOpen(name, false);
                ApplyPopupRowBackground(row, hoverBackgroundKey);
            };
            row.PointerPressed += (_, _) => ApplyPopupRowBackground(row, hoverBackgroundKey);
            row.PointerReleased += (_, _) => ApplyPopupRowBackground(row, hoverBackgroundKey);
            row.PointerExited += (_, _) => ApplyPopupRowBackground(row, normalBackgroundKey);
            row.Tapped += (_, _) => onSelect();

            return row;
        }

        /// <summary>
        /// The transparent key maps to Brushes.Transparent; every other key is looked up in
        /// Themes.Brushes.
        /// </summary>
        private static void ApplyPopupRowBackground(Border row, string backgroundKey)
        {
            row.Background = backgroundKey == "Brush.Transparent"
                ? Brushes.Transparent
                : Themes.Brushes[backgroundKey];
        }

        private static void ApplyPopupButtonBackground(Border button, string backgroundKey)
        {
            button.Background = Themes.Brushes[backgroundKey];
        }

        private static Control BuildAddAccountContent()
        {
            var content = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                VerticalAlignment = VerticalAlignment.Center
            };
            content.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);

            var icon = new GalvaRiaIcon(FigmaIconKeys.CommonAdd24, "Brush.IconSecondary", "Brush.IconSecondary");
            icon.Width = PopupActionIconSize;
            icon.Height = PopupActionIconSize;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.HorizontalAlignment = HorizontalAlignment.Center;
            var text = new FxTextBlock
            {
                Text = "添加期货账户",
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = ThemeMetricExtension.EvaluateMetricExpression(LineHeightKeys.Height12),
                FontWeight = FontWeight.Normal
            };
            text.SetForegroundKey("Brush.TextPrimary");
            text.SetFontSizeKey(FontKeys.Smallest);

            Grid.SetColumn(icon, 0);
            Grid.SetColumn(text, 1);
            content.Children.Add(icon);
            content.Children.Add(text);

            return content;
        }

        /// <summary>
        /// Public entry for logging in without opening the menu. It picks a history record in
        /// ResolveSelectedHistoryAccount's order and logs it in, or opens the add-account window
        /// when there is no history.
        /// </summary>
        public void LoginSelectedAccountOrAdd()
        {
            var account = ResolveSelectedHistoryAccount();
            if (account == null)
            {
                OpenAddAccountWindow();
                return;
            }

            LoginHistoryAccountOrAdd(account);
        }

        private SettingAccount ResolveSelectedHistoryAccount()
        {
            var accounts = TradeAccountSelectManager.HistroyLoginConfig?.SettingAccounts?.ToList()
                ?? new List<SettingAccount>();

            return ResolveSelectedHistoryAccount(accounts);
        }

        /// <summary>
        /// Order is: the record matching the live current account, then the record whose key equals
        /// _selectedAccountKey, then the first record; the result is null for an empty list.
        /// Example: current null, key "C1|3|1002" and history [1001, 1002] return the 1002 record.
        /// </summary>
        private SettingAccount ResolveSelectedHistoryAccount(List<SettingAccount> accounts)
        {
            var currentAccount = _currentAccount;
            if (currentAccount != null)
            {
                var currentMatch = accounts.FirstOrDefault(account =>
                    account.CompanyID == currentAccount.CompanyID &&
                    account.CounterID == currentAccount.CounterID &&
                    account.Account == currentAccount.AccountID);
                if (currentMatch != null)
                {
                    return currentMatch;
                }
            }

            if (!string.IsNullOrEmpty(_selectedAccountKey))
            {
                var selectedMatch = accounts.FirstOrDefault(account =>
                    string.Equals(BuildAccountKey(account), _selectedAccountKey, StringComparison.Ordinal));
                if (selectedMatch != null)
                {
                    return selectedMatch;
                }
            }

            return accounts.FirstOrDefault();
        }

        /// <summary>
        /// MoNiCompanyId records need only their company to be found. The counter falls back to the
        /// company's first counter when the stored one is missing, and login runs without a
        /// password window. Other records need their company, an exact counter match and a
        /// non-blank account, or the add-account window opens instead.
        /// </summary>
        private void LoginHistoryAccountOrAdd(SettingAccount account)
        {
            if (account?.CompanyID == MoNiCompanyId)
            {
                var moNiCompany = CompanyCollection.Companies?.Find(candidate =>
                    candidate.CompanyID == account.CompanyID);
                var moNiCounter = moNiCompany?.CounterList?.Find(candidate =>
                    candidate.CounterID == account.CounterID) ??
                    moNiCompany?.CounterList?.FirstOrDefault();

                if (moNiCompany == null || moNiCounter == null)
                {
                    OpenAddAccountWindow();
                    return;
                }

                RunMoNiHistoryLoginAsync(moNiCompany, moNiCounter, account.Account);
                return;
            }

            var company = CompanyCollection.Companies?.Find(candidate =>
                candidate.CompanyID == account?.CompanyID);
            var counter = company?.CounterList?.Find(candidate =>
                candidate.CounterID == account?.CounterID);

            if (company == null || counter == null || string.IsNullOrWhiteSpace(account?.Account))
            {
                OpenAddAccountWindow();
                return;
            }

            // The name passed to the password window joins counter and account with a bare hyphen,
            // unlike the spaced separator in the menu labels.
            var displayName = $"{counter.CounterName}-{account.Account}";
            OpenPasswordLoginWindow(company, counter, account.Account, displayName);
        }

        /// <summary>
        /// Logs in with the trimmed account and the constant default password through
        /// BeginLoginWithRetry. Parallel mode is off only when the trade helper reports native test
        /// speed for the counter type. Success makes the account current. A failed result or an
        /// exception opens a prefilled add window only for inner users, and nothing is shown to
        /// others. A blank account or a missing trade service opens the add window at once.
        /// </summary>
        private async System.Threading.Tasks.Task RunMoNiHistoryLoginAsync(ICompany company, Counter counter, string account)
        {
            try
            {
                var normalizedAccount = account?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(normalizedAccount) || _tradeService == null)
                {
                    OpenAddAccountWindow();
                    return;
                }

                var brokerAccount = new BrokerAccount
                {
                    CompanyID = company.CompanyID,
                    CounterID = counter.CounterID,
                    AccountID = normalizedAccount,
                    Password = MoNiDefaultPassword
                };

                var loginService = ServiceLocator.GetService<GalvaRia.Interface.Trade.ITradeLoginService>();
                var isParallel = !_tradeService.TradeHelperService.IsNativeTestSpeed(counter.CounterType);
                var result = loginService is null
                    ? new ResultInfo(-1, "交易登录服务未就绪")
                    : await loginService.BeginLoginWithRetry(brokerAccount, true, isParallel);

                if (!result.IsError)
                {
                    // ApplyLoginSuccess posts itself to the UI thread if this continuation is
                    // running elsewhere.
                    ApplyLoginSuccess(brokerAccount);
                }
                else
                {
                    if (GalvaRia.Business.Authentication.CurrentUser.IsInnerUser)
                    {
                        var window = new FuturesLoginWindow();
                        window.SetInitialAccount(company, counter, normalizedAccount);
                        ShowWindow(window);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged and not rethrown.
                GalvaRia.Logging.LogHelper.Trade.LogError($"TradeAccountSwitcherControl RunMoNiHistoryLoginAsync failed: {ex}");
                if (GalvaRia.Business.Authentication.CurrentUser.IsInnerUser)
                {
                    var window = new FuturesLoginWindow();
                    window.SetInitialAccount(company, counter, account?.Trim() ?? string.Empty);
                    ShowWindow(window);
                }
            }
        }

        private void OpenPasswordLoginWindow(ICompany company, Counter counter, string account, string displayName)
        {
            var win = new TradePasswordLoginWindow(company, counter, account, displayName);
            ShowWindow(win);
        }

        private void OpenAddAccountWindow()
        {
            var win = new FuturesLoginWindow();
            ShowWindow(win);
        }

        /// <summary>
        /// Called when a tracked login window reports LoginSuccess and after a successful direct
        /// login. Outside standalone mode the caller manager's current account is set before the
        /// local one, so a later sync that consults the manager's current account picks this same
        /// account.
        /// </summary>
        private void ApplyLoginSuccess(BrokerAccount account)
        {
            if (account == null)
            {
                return;
            }

            if (!Dispatcher.UIThread.CheckAccess())
            {
                Dispatcher.UIThread.Post(() => ApplyLoginSuccess(account));
                return;
            }

            if (!IsStandaloneMode)
            {
                _callerManager?.SetCurrentAccount(account);
            }
            CurrentAccount = account;
            AccountSwitched?.Invoke(account);
        }

        /// <summary>
        /// The opening flag is raised first, so IsTradeLoginActive stays true between the request
        /// and the window being tracked. A FuturesLoginWindow is shown modeless, and
        /// that window (shown or brought to front by ShowDetachedModeless) is tracked. Modal windows are
        /// tracked before the await, so LoginSuccess is handled while they are open.
        /// </summary>
        private async void ShowWindow(Window win)
        {
            Window shownWindow = null;

            try
            {
                // Raised first so IsTradeLoginActive is already true while the window is being
                // created and shown.
                SetTradeLoginOpening(true);

                // When the control is not inside a Window, the window is shown modeless with no
                // owner.
                if (TopLevel.GetTopLevel(this) is Window owner)
                {
                    if (win is FuturesLoginWindow futuresLoginWindow)
                    {
                        // ShowDetachedModeless brings an already visible instance to the front instead of showing it again.
                        futuresLoginWindow.ShowDetachedModeless(owner);
                        shownWindow = futuresLoginWindow;
                        TrackTradeLoginWindow(shownWindow);
                        return;
                    }

                    if (win is GalvaRiaModalDialogWindow modalWindow)
                    {
                        var showTask = ShowModalDialogAboveTopmostOwnerAsync(modalWindow, owner);
                        shownWindow = modalWindow;
                        TrackTradeLoginWindow(shownWindow);
                        // Awaited only after tracking, so LoginSuccess is handled while the dialog
                        // is up. Once it closes, the finally block untracks it.
                        await showTask;
                        return;
                    }

                    // Any other window type is shown as a plain modal dialog of the owner.
                    var modalTask = win.ShowDialog(owner);
                    shownWindow = win;
                    TrackTradeLoginWindow(shownWindow);
                    await modalTask;
                }
                else
                {
                    win.Show();
                    shownWindow = win;
                    TrackTradeLoginWindow(shownWindow);
                }
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Trade.LogError($"TradeAccountSwitcherControl show window failed: {ex}");
            }
            finally
            {
                // Modeless windows are still visible here and stay tracked until their Closed
                // event. Modal dialogs have closed by now and are untracked here.
                if (shownWindow != null && !shownWindow.IsVisible)
                {
                    ClearTrackedTradeLoginWindow(shownWindow);
                }

                // TrackTradeLoginWindow normally lowers the flag already; this covers a failure
                // before any window was tracked.
                if (_isTradeInteractionOpening)
                {
                    SetTradeLoginOpening(false);
                }
            }
        }

        /// <summary>
        /// Switching to another window unhooks the previous one, so only one window's events are
        /// heard. Tracking the same window again only lowers the opening flag. Lowering the flag
        /// raises TradeLoginStateChanged when it was up, and that also announces the newly tracked
        /// window.
        /// </summary>
        private void TrackTradeLoginWindow(Window window)
        {
            if (!ReferenceEquals(_activeTradeLoginWindow, window))
            {
                if (_activeTradeLoginWindow != null)
                {
                    DetachTradeLoginWindowHandlers(_activeTradeLoginWindow);
                }

                _activeTradeLoginWindow = window;
                AttachTradeLoginWindowHandlers(window);
            }

            SetTradeLoginOpening(false);
        }

        /// <summary>
        /// Ignored for any window other than the tracked one, so a late Closed from a replaced
        /// window cannot untrack the current one. Unlike SetTradeLoginOpening, this always raises
        /// TradeLoginStateChanged.
        /// </summary>
        private void ClearTrackedTradeLoginWindow(Window window)
        {
            if (!ReferenceEquals(_activeTradeLoginWindow, window))
            {
                return;
            }

            DetachTradeLoginWindowHandlers(window);
            _activeTradeLoginWindow = null;
            _isTradeInteractionOpening = false;
            TradeLoginStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Each handler is removed before it is added, so tracking the same window twice never
        /// subscribes twice. Only the two login window types report LoginSuccess; any other window
        /// is tracked for Closed only.
        /// </summary>
        private void AttachTradeLoginWindowHandlers(Window window)
        {
            window.Closed -= OnTrackedTradeLoginWindowClosed;
            window.Closed += OnTrackedTradeLoginWindowClosed;

            switch (window)
            {
                case FuturesLoginWindow futuresLoginWindow:
                    futuresLoginWindow.LoginSuccess -= OnTrackedTradeLoginSucceeded;
                    futuresLoginWindow.LoginSuccess += OnTrackedTradeLoginSucceeded;
                    break;
                case TradePasswordLoginWindow passwordLoginWindow:
                    passwordLoginWindow.LoginSuccess -= OnTrackedTradeLoginSucceeded;
                    passwordLoginWindow.LoginSuccess += OnTrackedTradeLoginSucceeded;
                    break;
            }
        }

        private void DetachTradeLoginWindowHandlers(Window window)
        {
            window.Closed -= OnTrackedTradeLoginWindowClosed;

            switch (window)
            {
                case FuturesLoginWindow futuresLoginWindow:
                    futuresLoginWindow.LoginSuccess -= OnTrackedTradeLoginSucceeded;
                    break;
                case TradePasswordLoginWindow passwordLoginWindow:
                    passwordLoginWindow.LoginSuccess -= OnTrackedTradeLoginSucceeded;
                    break;
            }
        }

        private void OnTrackedTradeLoginWindowClosed(object sender, EventArgs e)
        {
            if (sender is Window window)
            {
                ClearTrackedTradeLoginWindow(window);
            }
        }

        private void OnTrackedTradeLoginSucceeded(BrokerAccount account)
        {
            ApplyLoginSuccess(account);
        }

        /// <summary>
        /// Clears the owner's Topmost while the modal dialog runs. Afterwards it is restored only
        /// if it was set before and the owner is still visible; the finally block restores it even
        /// when the dialog throws.
        /// </summary>
        private static async System.Threading.Tasks.Task ShowModalDialogAboveTopmostOwnerAsync(
            GalvaRiaModalDialogWindow modalDialog,
            Window owner)
        {
            var shouldRestoreOwnerTopmost = owner.Topmost;

            try
            {
                if (shouldRestoreOwnerTopmost)
                {
                    owner.Topmost = false;
                }

                await modalDialog.ShowModalDialogAsync(owner);
            }
            finally
            {
                if (shouldRestoreOwnerTopmost && owner.IsVisible)
                {
                    owner.Topmost = true;
                }
            }
        }

        /// <summary>
        /// Raises the event only on a real change, so repeated calls with the same value stay
        /// silent.
        /// </summary>
        private void SetTradeLoginOpening(bool isOpening)
        {
            if (_isTradeInteractionOpening == isOpening)
            {
                return;
            }

            _isTradeInteractionOpening = isOpening;
            TradeLoginStateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null account gives the fixed not-logged-in text. MoNiCompanyId accounts get a fixed
        /// label followed by the account. Others use the counter name looked up in the company
        /// catalogue, falling back to the company id, followed by " - " and the account. Example:
        /// unknown company "C9" with account "1001" gives "C9 - 1001"; an empty account leaves the
        /// name alone.
        /// </summary>
        private static string GetAccountDisplayName(BrokerAccount account)
        {
            if (account == null)
            {
                return "未登录";
            }

            if (account.CompanyID == MoNiCompanyId)
            {
                return !string.IsNullOrEmpty(account.AccountID) ? $"模拟交易 - {account.AccountID}" : "模拟交易";
            }

            var company = CompanyCollection.Companies?.Find(c => c.CompanyID == account.CompanyID);
            var counter = company?.CounterList?.Find(c => c.CounterID == account.CounterID);
            var counterName = counter?.CounterName ?? account.CompanyID;

            return !string.IsNullOrEmpty(account.AccountID) ? $"{counterName} - {account.AccountID}" : counterName;
        }

        /// <summary>
        /// Applies GetAccountDisplayName's rules to a history record's Account field, so a record
        /// and its live account show the same label.
        /// </summary>
        private static string GetHistoryAccountDisplayName(SettingAccount acc)
        {
            if (acc == null)
            {
                return "未登录";
            }

            if (acc.CompanyID == MoNiCompanyId)
            {
                return !string.IsNullOrEmpty(acc.Account) ? $"模拟交易 - {acc.Account}" : "模拟交易";
            }

            var company = CompanyCollection.Companies?.Find(c => c.CompanyID == acc.CompanyID);
            var counter = company?.CounterList?.Find(c => c.CounterID == acc.CounterID);
            var counterName = counter?.CounterName ?? acc.CompanyID;

            return !string.IsNullOrEmpty(acc.Account) ? $"{counterName} - {acc.Account}" : counterName;
        }

        /// <summary>
        /// Both wrappers pass through to TradeLoginStatusIcons. Build creates the status canvas,
        /// and Apply restyles an existing one for the logged-in or logged-out state.
        /// </summary>
        private static Canvas BuildStatusIcon(bool isLoggedIn)
        {
            return TradeLoginStatusIcons.Build(isLoggedIn);
        }

        private static void UpdateStatusIcon(Canvas canvas, bool isLoggedIn)
        {
            TradeLoginStatusIcons.Apply(canvas, isLoggedIn);
        }
    }
}
