/*
 * Runs the futures trading login window: the user picks a company and counter, enters a fund
 * account and trade password, and logs in through ITradeLoginService. The company field opens a
 * popup built from the saved login history in TradeAccountSelectManager, with a pinned row for the
 * "MoNiSDK" company. Every way of choosing a company or account (initial context, last history
 * entry, popup row, company-select window) goes through SelectCompanyCounter. That method sets
 * _selectedCompany and _selectedCounter, configures the input fields, and for "MoNiSDK" starts an
 * account fetch tracked by _moNiFetchCts. Login runs RunLoginAsync → DoLoginAsync, which validates
 * the input, sets _isLogging and the loading state, and on success saves history, raises
 * LoginSuccess and closes. The window cannot be closed while a login is in progress unless
 * _allowCloseWhileLogging has been set.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using GalvaRia.Business;
using GalvaRia.CompositeControl.TradeLogin;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Util;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace GalvaRia.CompositeControl.TradeLogin
{
    /// <summary>
    /// Borderless, non-resizable login window; the overrides below only adjust corner radius,
    /// title-bar height and title-bar padding metrics on top of GalvaRiaWindow.
    /// </summary>
    public class FuturesLoginWindow : GalvaRiaWindow
    {
        private const double LoginWindowWidth = 320;
        private const double LoginWindowHeight = 350;
        /// <summary>
        /// Window height while the error line is visible. ShowLoginErrorUi switches to this value
        /// and ClearLoginErrorUi switches back to LoginWindowHeight, a 26-unit difference that
        /// leaves room for one line of error text.
        /// </summary>
        private const double LoginWindowErrorHeight = 376;
        /// <summary>
        /// Size of the small "forgot account/password" contact dialog created by
        /// CreateForgotContactDialog.
        /// </summary>
        private const double ForgotContactWindowWidth = 320;
        private const double ForgotContactWindowHeight = 160;
        /// <summary>
        /// Shared row height for the company field, every popup row, and the account and password
        /// inputs, which receive it as their height argument.
        /// </summary>
        private const double CompanyAccountPopupRowHeight = 34;
        /// <summary>
        /// Once the popup list grows past this height it stops growing and scrolls inside its
        /// ScrollViewer; the add button below it stays visible.
        /// </summary>
        private const double CompanyAccountPopupMaxListHeight = 160;
        private const double CompanyAccountPopupAddButtonHeight = 24;
        private const double CompanyAccountPopupStatusIconSize = 16;
        private const double CompanyAccountPopupActionIconSize = 12;

        /// <summary>
        /// 模拟交易写入交易密码框的占位值。
        /// </summary>
        private const string MoNiDefaultPassword = "000000";

        /// <summary>
        /// 仅内部用户允许手动输入模拟交易账号。
        /// </summary>
        private static bool AllowMoNiManualAccountInput => Business.Authentication.CurrentUser.IsInnerUser;

        #region Fields

        /// <summary>
        /// Control references filled in by the Build* methods during construction. Later code
        /// dereferences several of them with ! and relies on BuildContent having already run in the
        /// constructor.
        /// </summary>
        private TextBlock? _companyValue;
        private Border? _companyField;
        private GalvaRiaIcon? _companyDropdownIcon;
        private TradeAccountInputField? _accountField;
        private TradePasswordInputField? _passwordField;
        private FxButton? _loginBtn;
        private TextBlock? _errorText;
        private FxButton? _forgotPasswordLink;
        private Popup? _accountPopup;
        private StackPanel? _popupListPanel;

        /// <summary>
        /// Current login target. _selectedApiInfo is cleared whenever SelectCompanyCounter sees a
        /// different company or counter, and is set by the gateway config window; DoLoginAsync
        /// sends its ApiID, or 0 when it is null.
        /// </summary>
        private ICompany? _selectedCompany;
        private Counter? _selectedCounter;
        private ApiInfo? _selectedApiInfo;
        /// <summary>
        /// Set for the duration of DoLoginAsync. It blocks re-entry from both the button and the
        /// password field's LoginRequested event, and it keeps OnLoginWindowClosing cancelling
        /// close requests.
        /// </summary>
        private bool _isLogging;
        /// <summary>
        /// Set only on a successful login, just before Close(). At that point _isLogging is still
        /// true, so without this flag the Closing handler would cancel the window's own close.
        /// </summary>
        private bool _allowCloseWhileLogging;
        /// <summary>
        /// Tracks the red border on the company field so that ClearLoginErrorUi resets it only when
        /// it was actually set.
        /// </summary>
        private bool _companyError;

        /// <summary>
        /// Resolved once in the constructor and possibly null. DoLoginAsync skips the login call
        /// entirely when it is null.
        /// </summary>
        private ITrade? _tradeService;
        /// <summary>
        /// Context supplied by SetInitialAccount. It is read only once, in OnLoaded, and takes
        /// precedence over the last history account.
        /// </summary>
        private ICompany? _initCompany;
        private Counter? _initCounter;
        private string? _initAccount;

        /// <summary>
        /// 当前模拟账号获取请求的取消源；新请求会先取消旧请求。
        /// </summary>
        private CancellationTokenSource? _moNiFetchCts;

        #endregion

        #region Events
        /// <summary>
        /// Raised with the account that was just logged in, before the window closes, so handlers
        /// run while the window is still open.
        /// </summary>
        public event Action<BrokerAccount?>? LoginSuccess;

        /// <summary>
        /// When any handler is attached, it replaces the built-in contact dialog that
        /// ShowForgotAccountOrPasswordAsync would otherwise show.
        /// </summary>
        public event Action? ForgotAccountOrPassword;

        /// <summary>
        /// When any handler is attached, it replaces the default behaviour of opening the
        /// account-opening URL.
        /// </summary>
        public event Action? OpenAccount;

        #endregion

        /// <summary>
        /// Builds the entire UI synchronously, so every control field is set before Loaded fires.
        /// The actual selection happens later, in OnLoaded.
        /// </summary>
        public FuturesLoginWindow()
            : base("期货交易", null, LoginWindowWidth, LoginWindowHeight, false, default, true, true, null)
        {
            // May be null. Members that use it either check for null or reach it through ?. before
            // use.
            _tradeService = ServiceLocator.GetService<ITrade>();

            SetWindowBackgroundKey("Brush.SurfaceTertiary");
            SetWindowBorderBrushKey("Brush.Border04");
            ShowMinimizeButton = false;
            ShowMaximizeButton = false;

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // BuildContent must run before Loaded is subscribed, because OnLoaded calls
            // SelectCompanyCounter, which writes to _companyValue and the input fields.
            WindowContent = BuildContent();
            Loaded += OnLoaded;
            // Closing can cancel a close during login. Closed always tears down any pending
            // simulated-account fetch so its continuation stops updating the fields.
            Closing += OnLoginWindowClosing;
            Closed += (_, _) => CleanupMoNiFetchCts();
            var gatewayBtnIcon = new GalvaRiaIcon(FigmaIconKeys.CommonCloud24, "Brush.IconSecondary", "Brush.IconSecondary") { Width = 14, Height = 14, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var gatewayBtn = new Button
            {
                Width = 20,
                Height = 20,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                Content = gatewayBtnIcon
            };
            GalvaRiaAutomation.SetControl(gatewayBtn, "网关选择", "打开交易网关配置", AutomationControlType.Button);
            gatewayBtn.SetPaddingMetrics(ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingNone);
            gatewayBtn.SetBackgroundKey("Brush.Transparent");
            gatewayBtn.PointerEntered += (_, _) => gatewayBtn.SetBackgroundKey("Brush.SurfaceHover");
            gatewayBtn.PointerExited += (_, _) =>
            {
                // Clears the local background value before reapplying the resting key, so the
                // hover brush does not stay in place.
                gatewayBtn.ClearValue(TemplatedControl.BackgroundProperty);
                gatewayBtn.SetBackgroundKey("Brush.Transparent");
            };
            ToolTip.SetTip(gatewayBtn, "网关选择");
            // Async click handler that wraps everything in try/catch. An exception from the
            // service lookup or the dialog is only logged and never escapes the event.
            gatewayBtn.Click += async (_, _) =>
            {
                try
                {
                    // The gateway window needs a counter, so clicks before any company is selected
                    // do nothing.
                    if (_selectedCounter == null)
                        return;
                    Cbas.ReportMouseAction("选择交易网关", GalvaRia.Interface.Cbas.CbasMouseInput.Click, "交易登录框");

                    var speedTestService = ServiceLocator.GetService<GalvaRia.Interface.Trade.ITradeGatewaySpeedTestService>();
                    var configWindow = new TradeGatewayConfigWindow(_selectedCounter, _selectedApiInfo, speedTestService);
                    // The chosen gateway is stored only here. It persists until the counter
                    // changes, and DoLoginAsync sends it as ApiID.
                    configWindow.ApiComplete += (api) =>
                    {
                        _selectedApiInfo = api;
                    };
                    // Awaits the modal config window; the selection is delivered earlier through
                    // ApiComplete, not through the await.
                    await configWindow.ShowAppModalAsync(this);
                }
                catch (Exception ex)
                {
                    LogHelper.Trade.LogError($"FuturesLoginWindow show gateway config failed: {ex}");
                }
            };
            AddTitleBarButton(gatewayBtn);
        }

        /// <summary>
        /// Title-bar and corner metrics come from theme lookups. GetTitleBarHeight is a fixed 36
        /// units.
        /// </summary>
        protected override CornerRadius GetWindowCornerRadius()
            => new(Themes.Doubles[ComponentMetricKeys.RadiusLg]);

        protected override double GetTitleBarHeight() => 36;

        protected override string GetTitleBarHorizontalPaddingMetricKey()
            => ComponentMetricKeys.PaddingSm;

        protected override string GetMacTitleBarButtonRightPaddingMetricKey()
            => ComponentMetricKeys.PaddingSm;
        #region Public API

        /// <summary>
        /// Must be called before the window loads, because OnLoaded is the only reader. A null
        /// account is stored as "", which lets OnLoaded pass it on with !.
        /// </summary>
        public void SetInitialAccount(ICompany company, Counter counter, string account)
        {
            _initCompany = company;
            _initCounter = counter;
            _initAccount = account ?? "";
        }

        #endregion

        #region Init

        /// <summary>
        /// Chooses the starting selection: explicit context from SetInitialAccount if present,
        /// otherwise the most suitable history entry.
        /// </summary>
        private void OnLoaded(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Runs first so that the "MoNiSDK" company exists in CompanyCollection before any
            // lookup, whether from the initial context, the history, or the popup.
            EnsureMoNiCompany();

            // 如果调用方通过 SetInitialAccount 预设了账号上下文，直接应用
            if (_initCompany != null && _initCounter != null)
            {
                // _initAccount cannot be null here, because both company and counter are only ever
                // set together with it in SetInitialAccount.
                SelectCompanyCounter(_initCompany, _initCounter, _initAccount!);
                return;
            }

            // When there is no history, or the history entry's company or counter no longer
            // exists, nothing is selected and the field keeps its placeholder text.
            LoadLastAccount();
        }

        /// <summary>
        /// Cancels every close request while a login is in flight, including title-bar closes.
        /// SetLoading also disables the close button during this time.
        /// </summary>
        private void OnLoginWindowClosing(object? sender, WindowClosingEventArgs e)
        {
            if (_isLogging && !_allowCloseWhileLogging)
            {
                e.Cancel = true;
            }
        }

        #endregion

        #region Build UI

        /// <summary>
        /// Lays out three labeled fields and the links row in a top card, and the login button plus
        /// error text in a bottom card.
        /// </summary>
        private Control BuildContent()
        {
            var mainStack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            mainStack.SetSpacingMetric(ComponentMetricKeys.GapSm);

            mainStack.Children.Add(BuildVerticalField("期货公司", BuildCompanyField()));
            mainStack.Children.Add(BuildVerticalField("资金账户", BuildAccountField()));
            mainStack.Children.Add(BuildVerticalField("交易密码", BuildPasswordField()));
            mainStack.Children.Add(BuildLinksRow());

            // Hidden until ShowLoginErrorUi is called. NoWrap keeps the message on a single line,
            // matching the fixed 26-unit height increase.
            _errorText = new FxTextBlock
            {
                IsVisible = false,
                TextWrapping = TextWrapping.NoWrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            };
            _errorText.SetForegroundKey("Brush.StatusError100");
            _errorText.SetFontSizeKey(FontKeys.Small);

            var footerStack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
            };
            footerStack.SetSpacingMetric(ComponentMetricKeys.MarginMd);
            footerStack.Children.Add(BuildLoginBtn());
            footerStack.Children.Add(_errorText);

            var mainCard = new FxBorder
            {
                Child = mainStack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            };
            mainCard.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingMd);

            var footerCard = new FxBorder
            {
                Child = footerStack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Bottom
            };
            footerCard.SetPaddingMetrics(
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingSm);

            // The "*,Auto" rows let the top card take the remaining space and pin the footer card
            // to the bottom of the window as its height changes.
            var grid = new FxGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                RowDefinitions = new RowDefinitions("*,Auto")
            };
            Avalonia.Controls.Grid.SetRow(mainCard, 0);
            Avalonia.Controls.Grid.SetRow(footerCard, 1);
            grid.Children.Add(mainCard);
            grid.Children.Add(footerCard);

            var root = new FxBorder
            {
                Child = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
            root.SetPaddingMetrics(ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);
            root.SetBackgroundKey("Brush.SurfaceTertiary");

            return root;
        }

        #region BuildVerticalField

        /// <summary>
        /// Wraps any control with a small label above it and vertical padding; the wrapper is
        /// shared by all three input rows.
        /// </summary>
        private static Control BuildVerticalField(string labelText, Control field)
        {
            var label = new FxTextBlock
            {
                Text = labelText,
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            };

            label.SetForegroundKey("Brush.TextPrimary");
            label.SetFontSizeKey(FontKeys.Smaller);

            var content = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Children = { label, field }
            };
            content.SetSpacingMetric(ComponentMetricKeys.GapXs);

            var border = new FxBorder
            {
                Child = content,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            border.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm);
            return border;
        }

        #endregion

        #region CompanyField

        /// <summary>
        /// Builds a clickable, read-only company display whose popup is created right after it. The
        /// returned panel hosts both the field and the popup.
        /// </summary>
        private Control BuildCompanyField()
        {
            _companyField = new FxBorder
            {
                Height = CompanyAccountPopupRowHeight,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            _companyField.SetBackgroundKey("Brush.SurfaceQuaternary");
            _companyField.SetBorderBrushKey("Brush.Border04");
            _companyField.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            _companyField.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            _companyField.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);

            var innerGrid = new FxGrid
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            innerGrid.ColumnDefinitions = new ColumnDefinitions("*,Auto");

            _companyValue = new FxTextBlock
            {
                Text = "选择期货公司",
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            };
            _companyValue.SetForegroundKey("Brush.TextTertiary");
            _companyValue.SetFontSizeKey(FontKeys.Smaller);
            Avalonia.Controls.Grid.SetColumn(_companyValue, 0);

            _companyDropdownIcon = new GalvaRiaIcon(FigmaIconKeys.CommonArrowDown12, "Brush.IconSecondary", "Brush.IconSecondary")
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var arrow = new FxBorder
            {
                Width = 14,
                Height = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _companyDropdownIcon
            };
            Avalonia.Controls.Grid.SetColumn(arrow, 1);

            innerGrid.Children.Add(_companyValue);
            innerGrid.Children.Add(arrow);

            _companyField.Child = innerGrid;

            // 点击弹出列表
            _companyField.Tapped += (_, _) => TogglePopup();
            // 构建弹出列表
            BuildAccountPopup();
            // The popup is added to the same panel as the field so that it is part of the visual
            // tree; its position still comes from PlacementTarget.
            var container = new FxPanel();
            container.Children.Add(_companyField);
            container.Children.Add(_accountPopup);
            return container;
        }


        /// <summary>
        /// Creates the dropdown shell once: a scrollable list panel that RefreshPopup fills, and a
        /// footer button that opens the full company selector.
        /// </summary>
        private void BuildAccountPopup()
        {
            _popupListPanel = new FxStackPanel { Orientation = Orientation.Vertical };
            _popupListPanel.SetBackgroundKey("Brush.SurfaceTertiary");
            // 列表放在 ScrollViewer 里，支持滚动
            var scrollViewer = new FxScrollViewer
            {
                MaxHeight = CompanyAccountPopupMaxListHeight,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _popupListPanel
            };
            scrollViewer.SetBackgroundKey("Brush.SurfaceTertiary");

            var addButton = new FxBorder
            {
                Height = CompanyAccountPopupAddButtonHeight,
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Left
            };
            addButton.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingNone);
            addButton.SetBackgroundKey("Brush.SurfaceButtonBase");
            addButton.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);

            var addContent = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            addContent.SetSpacingMetric(ComponentMetricKeys.GapXs);
            addContent.Children.Add(new GalvaRiaIcon(FigmaIconKeys.CommonAdd24, "Brush.IconSecondary", "Brush.IconSecondary")
            {
                Width = CompanyAccountPopupActionIconSize,
                Height = CompanyAccountPopupActionIconSize,
                VerticalAlignment = VerticalAlignment.Center
            });
            var addText = new FxTextBlock
            {
                Text = "选择期货公司",
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = Themes.Fonts[LineHeightKeys.Height12],
            };
            addText.SetForegroundKey("Brush.TextPrimary");
            addText.SetFontSizeKey(FontKeys.Smallest);
            addContent.Children.Add(addText);

            addButton.Child = addContent;
            addButton.PointerEntered += (_, _) => addButton.SetBackgroundKey("Brush.SurfaceActive");
            addButton.PointerPressed += (_, _) => addButton.SetBackgroundKey("Brush.SurfaceHover");
            addButton.PointerReleased += (_, _) => addButton.SetBackgroundKey("Brush.SurfaceActive");
            addButton.PointerExited += (_, _) => addButton.SetBackgroundKey("Brush.SurfaceButtonBase");
            // Closes the dropdown before opening the selector window, so the light-dismiss popup
            // does not remain over it.
            addButton.Tapped += (_, _) =>
            {
                _accountPopup!.IsOpen = false;
                OpenCompanySelectWindow();
            };
            var footerBar = new FxBorder
            {
                Child = addButton
            };
            footerBar.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);


            var dropdownContent = new FxStackPanel
            {
                Orientation = Orientation.Vertical
            };
            dropdownContent.SetBackgroundKey("Brush.SurfaceTertiary");
            dropdownContent.Children.Add(scrollViewer);
            dropdownContent.Children.Add(footerBar);

            var dropdownCard = new FxBorder
            {
                Child = dropdownContent
            };
            dropdownCard.SetBackgroundKey("Brush.SurfaceTertiary");
            dropdownCard.SetBorderBrushKey("Brush.Border12");
            dropdownCard.SetBorderThicknessMetric(ComponentMetricKeys.BorderXs);
            dropdownCard.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd);
            dropdownCard.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingXs,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingXs);
            dropdownCard.SetShadowMetrics(
                "ShadowLgColor",
                ComponentMetricKeys.ShadowLgOffsetY,
                ComponentMetricKeys.ShadowLgBlur);

            // PlacementTarget refers to _companyField, so this method must be called after
            // BuildCompanyField has assigned it. Light dismiss means a click outside closes the
            // popup without going through TogglePopup.
            _accountPopup = new FxPopup
            {
                PlacementTarget = _companyField,
                Placement = PlacementMode.Bottom,
                VerticalOffset = Themes.Doubles[ComponentMetricKeys.PaddingSm],
                IsLightDismissEnabled = true,
                Child = dropdownCard
            };
            // Resets the arrow on every close path, including light dismiss, which bypasses
            // TogglePopup.
            _accountPopup.Closed += (_, _) => UpdateCompanyDropdownIcon(false);
        }

        #endregion
        /// <summary>
        /// Rebuilds the rows every time the popup opens, so the login status and the deleted
        /// entries reflect the current state.
        /// </summary>
        private void TogglePopup()
        {
            if (_accountPopup!.IsOpen)
            {
                _accountPopup.IsOpen = false;
                UpdateCompanyDropdownIcon(false);
                return;
            }

            // The width is copied only when the field has been measured. Before the first layout,
            // Bounds.Width is 0, and the popup then keeps its own width.
            RefreshPopup();

            // 弹出宽度与输入框一致
            if (_companyField!.Bounds.Width > 0)
            {
                _accountPopup.Width = _companyField.Bounds.Width;
            }

            _accountPopup.IsOpen = true;
            UpdateCompanyDropdownIcon(true);
        }

        /// <summary>
        /// The arrow points up while the dropdown is open and down otherwise; it is a no-op before
        /// the icon exists.
        /// </summary>
        private void UpdateCompanyDropdownIcon(bool isOpen)
        {
            if (_companyDropdownIcon != null)
            {
                _companyDropdownIcon.IconKey = isOpen
                    ? FigmaIconKeys.CommonArrowUp12
                    : FigmaIconKeys.CommonArrowDown12;
            }
        }

        /// <summary>
        /// Builds the dropdown in two parts: first the "MoNiSDK" row, even when it has no saved
        /// account, then one row per remaining history entry.
        /// </summary>
        private void RefreshPopup()
        {
            _popupListPanel!.Children.Clear();

            // 固定在列表最顶部的"模拟交易"行
            var allHistoryAccounts = GetPopupHistoryAccounts();

            // Uses the first "MoNiSDK" history entry, if any, so the pinned row can show that
            // account and its logged-in status.
            var mnAcc = allHistoryAccounts.FirstOrDefault(a => a.CompanyID == "MoNiSDK");
            var mnRow = BuildMoNiRow(mnAcc);

            if (mnRow != null)
            {
                _popupListPanel.Children.Add(mnRow);
            }

            // History entries whose company or counter is no longer in CompanyCollection are
            // skipped silently rather than shown as broken rows.
            foreach (var acc in allHistoryAccounts.Where(a => a.CompanyID != "MoNiSDK"))
            {
                var company = CompanyCollection.Companies?.Find(c => c.CompanyID == acc.CompanyID);
                if (company == null) continue;

                var counter = company.CounterList?.Find(c => c.CounterID == acc.CounterID);
                if (counter == null) continue;

                _popupListPanel.Children.Add(BuildRealAccountRow(acc, company, counter));
            }
        }

        /// <summary>
        /// Returns an empty list when there is no history config, so callers never have to handle
        /// null.
        /// </summary>
        private List<SettingAccount> GetAllHistoryAccounts()
        {
            return TradeAccountSelectManager.HistroyLoginConfig?.SettingAccounts
                ?? new List<SettingAccount>();
        }

        /// <summary>
        /// Filters the history for the popup. "MoNiContest" entries are dropped, blank accounts are
        /// kept only for "MoNiSDK", and duplicates of the same company/counter/account are
        /// collapsed to their first occurrence. For example, entries [X/1/"A", X/1/"A", X/2/"",
        /// MoNiSDK/1/""] become [X/1/"A", MoNiSDK/1/""].
        /// </summary>
        private List<SettingAccount> GetPopupHistoryAccounts()
        {
            return GetAllHistoryAccounts()
                .Where(a => a.CompanyID != "MoNiContest" &&
                            (a.CompanyID == "MoNiSDK" || !string.IsNullOrWhiteSpace(a.Account)))
                .GroupBy(a => new { a.CompanyID, a.CounterID, a.Account })
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Returns the distinct non-blank accounts saved for one company and counter, first
        /// occurrence first; for a null company or counter it returns an empty list.
        /// </summary>
        private List<SettingAccount> GetCounterHistoryAccounts(ICompany? company, Counter? counter)
        {
            if (company == null || counter == null)
                return [];

            return GetAllHistoryAccounts()
                .Where(a => a.CompanyID == company.CompanyID
                         && a.CounterID == counter.CounterID
                         && !string.IsNullOrWhiteSpace(a.Account))
                .GroupBy(a => a.Account)
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>
        /// Re-filters the account input's dropdown for the current selection; called after an entry
        /// is deleted from history.
        /// </summary>
        private void RefreshSelectedCounterHistoryAccounts()
        {
            _accountField?.SetHistoryAccounts(
                GetCounterHistoryAccounts(_selectedCompany, _selectedCounter)
                    .Select(a => a.Account));
        }

        /// <summary>固定顶部"模拟交易"行。</summary>

        private Control? BuildMoNiRow(SettingAccount? acc)
        {
            // Returns null when the "MoNiSDK" company is missing or has no counters, and
            // RefreshPopup then omits the pinned row. It uses the first counter of that company.
            var mnCompany = CompanyCollection.Companies?.Find(c => c.CompanyID == "MoNiSDK");
            var mnCounter = mnCompany?.CounterList?.FirstOrDefault();
            if (mnCounter == null)
            {
                return null;
            }

            var isLoggedIn = IsAccountAlreadyLoggedIn(acc);
            // Passes no delete action, so this row never gets a delete button. Selecting it passes
            // the saved account or "", which SelectCompanyCounter clears and replaces with a
            // fetched one.
            return BuildPopupRow("模拟交易", acc?.Account, () =>
            {
                SelectCompanyCounter(mnCompany!, mnCounter, acc?.Account ?? "");
                _accountPopup!.IsOpen = false;
            }, null, "Brush.Transparent", "Brush.SurfaceHover", isLoggedIn,
            IsSelectedPopupAccount(mnCompany, mnCounter, acc?.Account));
        }

        /// <summary>
        /// One history entry as a row. Selecting it switches to that company, counter and account;
        /// the delete action removes it from the saved history.
        /// </summary>
        private Control? BuildRealAccountRow(SettingAccount acc, ICompany company, Counter counter)
        {
            var isLoggedIn = IsAccountAlreadyLoggedIn(acc);
            return BuildPopupRow(counter.CounterName, acc.Account, () =>
            {
                SelectCompanyCounter(company, counter, acc.Account);
                _accountPopup!.IsOpen = false;
            }, () =>
            {
                var (companyId, counterId) = (acc.CompanyID, acc.CounterID);
                // DeleteHistoryConfig takes the counter ID as a string, hence the ToString
                // conversion.
                TradeAccountSelectManager.DeleteHistoryConfig(companyId, counterId.ToString(), acc.Account);
                // The account input's own history list is refreshed only when the deleted entry
                // belongs to the currently selected counter; other counters' lists are rebuilt on
                // their next selection.
                if (_selectedCompany?.CompanyID == acc.CompanyID
                    && _selectedCounter?.CounterID == acc.CounterID)
                {
                    RefreshSelectedCounterHistoryAccounts();
                }

                // Rebuilds the open popup in place, so the deleted row disappears while the
                // dropdown stays open.
                RefreshPopup();
            }, "Brush.Transparent", "Brush.SurfaceHover", isLoggedIn: isLoggedIn, isSelected: IsSelectedPopupAccount(company, counter, acc.Account));
        }

        /// <summary>
        /// A row counts as selected when its company and counter IDs match the current selection
        /// and its account equals the account input's text after trimming, compared ordinally. With
        /// nothing selected, a row whose company and counter resolve to null IDs cannot match a
        /// real company.
        /// </summary>
        private bool IsSelectedPopupAccount(ICompany? company, Counter? counter, string? account)
        {
            return _selectedCompany?.CompanyID == company?.CompanyID
                && _selectedCounter?.CounterID == counter?.CounterID
                && string.Equals((_accountField?.Account ?? string.Empty).Trim(),
                    (account ?? string.Empty).Trim(),
                    StringComparison.Ordinal);
        }

        /// <summary>
        /// Looks for a live caller account with the same company, counter and account ID. A null
        /// entry, a missing service, a null account list or any exception all produce false (not
        /// logged in).
        /// </summary>
        private bool IsAccountAlreadyLoggedIn(SettingAccount? acc)
        {
            if (acc == null)
            {
                return false;
            }

            var callerManager = _tradeService?.TradeCallerManagerService;
            if (callerManager == null)
            {
                return false;
            }

            try
            {
                var accounts = callerManager.GetAccounts();
                return accounts?.Any(a => a != null
                    && a.CompanyID == acc.CompanyID
                    && a.CounterID == acc.CounterID
                    && a.AccountID == acc.Account) == true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a three-column row: status icon, "name - subtext" label (just the name when
        /// subtext is empty), and an optional delete button in column 2. Hovering swaps the
        /// background and reveals the delete button.
        /// </summary>
        private Control BuildPopupRow(string name, string? subtext, Action onSelect,
            Action? onDelete, string normalBackgroundKey, string hoverBackgroundKey, bool isLoggedIn = false,
            bool isSelected = false)
        {
            var row = new FxBorder
            {
                Height = CompanyAccountPopupRowHeight
            };
            row.SetPaddingMetrics(
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd,
                ComponentMetricKeys.PaddingMd);
            ApplyPopupRowBackground(row, normalBackgroundKey);
            row.Cursor = new Cursor(StandardCursorType.Hand);

            var grid = new FxGrid
            {
                VerticalAlignment = VerticalAlignment.Center,
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
            };

            // 登录状态图标
            var icon = TradeLoginStatusIcons.Build(isLoggedIn);
            icon.Width = CompanyAccountPopupStatusIconSize;
            icon.Height = CompanyAccountPopupStatusIconSize;
            icon.VerticalAlignment = VerticalAlignment.Center;
            icon.SetMarginMetrics(
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginNone,
                ComponentMetricKeys.MarginMd,
                ComponentMetricKeys.MarginNone);
            Avalonia.Controls.Grid.SetColumn(icon, 0);

            // 文字区：名称 - 账号
            var rowText = string.IsNullOrEmpty(subtext) ? name : $"{name} - {subtext}";
            var label = new FxTextBlock
            {
                Text = rowText,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = Themes.Fonts[LineHeightKeys.Height18],
            };
            label.SetForegroundKey("Brush.TextPrimary");
            label.SetFontSizeKey(FontKeys.Smaller);
            Avalonia.Controls.Grid.SetColumn(label, 1);

            grid.Children.Add(icon);
            grid.Children.Add(label);

            // 删除按钮（模拟交易行不显示）
            if (onDelete != null)
            {
                // The delete button starts visible only on the selected row; the hover handlers
                // below show it on other rows while the pointer is over them.
                var deleteBtn = new FxButton
                {
                    Variant = GalvaRiaButtonVariant.Ghost,
                    IconKey = FigmaIconKeys.CommonDelete24,
                    IconSize = CompanyAccountPopupActionIconSize,
                    Width = 22,
                    Height = 20,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(0),
                    IsVisible = isSelected
                };
                GalvaRiaAutomation.SetControl(deleteBtn, "删除交易账号 " + rowText, "从历史交易账号列表中删除该账号", AutomationControlType.Button);
                // Marks the routed click as handled before deleting, so the click is not processed
                // further up the tree.
                deleteBtn.Click += (_, ev) =>
                {
                    ev.Handled = true;
                    onDelete();
                };
                Avalonia.Controls.Grid.SetColumn(deleteBtn, 2);
                grid.Children.Add(deleteBtn);
            }

            row.Child = grid;
            // Entering the row shows the delete button. This works whether or not a delete button
            // exists, because the lookup simply finds nothing in column 2.
            row.PointerEntered += (_, _) =>
            {
                ApplyPopupRowBackground(row, hoverBackgroundKey);
                SetPopupRowDeleteVisible(grid, true);
            };
            row.PointerPressed += (_, _) => ApplyPopupRowBackground(row, hoverBackgroundKey);
            row.PointerReleased += (_, _) => ApplyPopupRowBackground(row, hoverBackgroundKey);
            // On exit, the delete button falls back to its initial visibility: visible only if
            // this row was selected when the popup was built.
            row.PointerExited += (_, _) =>
            {
                ApplyPopupRowBackground(row, normalBackgroundKey);
                SetPopupRowDeleteVisible(grid, isSelected);
            };
            row.Tapped += (_, _) => onSelect();

            return row;
        }

        /// <summary>
        /// Toggles every child placed in grid column 2. BuildPopupRow puts only the delete button
        /// there, so the icon and label are never affected.
        /// </summary>
        private static void SetPopupRowDeleteVisible(Avalonia.Controls.Grid? rowGrid, bool isVisible)
        {
            if (rowGrid == null)
            {
                return;
            }

            foreach (var child in rowGrid.Children)
            {
                if (Avalonia.Controls.Grid.GetColumn(child) == 2)
                {
                    child.IsVisible = isVisible;
                }
            }
        }

        /// <summary>
        /// "Brush.Transparent" is mapped to the framework's transparent brush instead of a theme
        /// lookup; every other key is read from Themes.Brushes.
        /// </summary>
        private static void ApplyPopupRowBackground(Border row, string backgroundKey)
        {
            row.Background = backgroundKey == "Brush.Transparent"
                ? Brushes.Transparent
                : Themes.Brushes[backgroundKey];
        }


        #endregion

        #region BuildAccountField

        /// <summary>
        /// The account input reports edits and history picks separately, and the two are handled
        /// differently.
        /// </summary>
        private TradeAccountInputField BuildAccountField()
        {
            _accountField = new TradeAccountInputField(
               null,
               "输入资金账号",
               CompanyAccountPopupRowHeight,
               false
            );
            // 账号变动清除红框和错误
            _accountField.TextChanged += () =>
            {
                // Passing resetFieldErrors false only hides the message and restores the window
                // height; field borders are left as they are.
                ClearLoginErrorUi(resetFieldErrors: false);
                UpdateLoginButtonState();
            };
            // 选历史账号填入后清空密码并更新按钮状态
            _accountField.HistoryAccountSelected += _ =>
            {
                // Picking a saved account clears the password and resets all error borders, so a
                // password cannot carry over from one account to another.
                _passwordField?.ClearPassword();
                ClearLoginErrorUi(resetFieldErrors: true);
                UpdateLoginButtonState();
            };

            return _accountField;
        }
        #endregion

        #region BuildPasswordField
        /// <summary>
        /// Creates the password input. Its LoginRequested event is a second login entry point
        /// alongside the button.
        /// </summary>
        private TradePasswordInputField BuildPasswordField()
        {
            _passwordField = new TradePasswordInputField(
                null,
                CompanyAccountPopupRowHeight,
                "输入交易密码",
                0,
                null,
                null,
                null,
                22,
                14,
                false,
                true,
                "Brush.SurfaceQuaternary",
                "Brush.Border04",
                true
            );

            _passwordField.PasswordChanged += () =>
            {
                ClearLoginErrorUi(resetFieldErrors: false);
                UpdateLoginButtonState();
            };
            // Both login entry points go through RunLoginAsync; re-entry is blocked by the
            // _isLogging check in DoLoginAsync.
            _passwordField.LoginRequested += () => RunLoginAsync();
            return _passwordField;
        }


        #endregion

        #region BuildLoginBtn

        /// <summary>
        /// Computes the enabled state and opacity of the login button: 0.6 while logging in,
        /// otherwise 1.0 when the trimmed account and the password are both non-empty, and 0.4 when
        /// either is empty.
        /// </summary>
        private void UpdateLoginButtonState()
        {
            if (_loginBtn == null)
            {
                return;
            }

            if (_isLogging)
            {
                _loginBtn.IsEnabled = false;
                _loginBtn.Opacity = 0.6;
                return;
            }

            // For "MoNiSDK" the password is normally the placeholder value, so the outcome then
            // depends on whether an account has been filled or fetched.
            var isMoNi = _selectedCompany?.CompanyID == "MoNiSDK";
            var account = _accountField?.Account?.Trim() ?? "";
            var password = _passwordField?.Password ?? "";
            if (isMoNi)
            {
                var canLoginMoNi = !string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(password);
                _loginBtn.IsEnabled = canLoginMoNi;
                _loginBtn.Opacity = canLoginMoNi ? 1.0 : 0.4;
                return;
            }

            var canLogin = !string.IsNullOrEmpty(account) && !string.IsNullOrEmpty(password);
            _loginBtn.IsEnabled = canLogin;
            _loginBtn.Opacity = canLogin ? 1.0 : 0.4;
        }

        /// <summary>
        /// Shows or hides the red border on the company field and records it in _companyError so
        /// that ClearLoginErrorUi can undo it.
        /// </summary>
        private void SetCompanyFieldError(bool hasError)
        {
            _companyError = hasError;
            _companyField!.SetBorderBrushKey(hasError ? "Brush.StatusError100" : "Brush.Border04");
        }

        /// <summary>
        /// Always hides the message and shrinks the window back to LoginWindowHeight. Only with
        /// resetFieldErrors true are the company, account and password borders reset as well.
        /// </summary>
        private void ClearLoginErrorUi(bool resetFieldErrors)
        {
            if (_errorText != null)
            {
                _errorText.IsVisible = false;
                _errorText.Text = string.Empty;
            }
            Height = LoginWindowHeight;

            if (!resetFieldErrors)
            {
                return;
            }

            if (_companyError)
            {
                SetCompanyFieldError(false);
            }
            _accountField?.SetError(false);
            _passwordField?.SetError(false);
        }

        /// <summary>
        /// Shows the message and grows the window to LoginWindowErrorHeight; the account and
        /// password borders turn red only when requested.
        /// </summary>
        private void ShowLoginErrorUi(string message, bool accountError = false, bool passwordError = false)
        {
            if (_errorText != null)
            {
                // An empty or whitespace message is replaced with a generic failure text, so the
                // error line is never shown blank.
                _errorText.Text = string.IsNullOrWhiteSpace(message) ? "登录失败，请稍后重试" : message;
                _errorText.IsVisible = true;
            }
            Height = LoginWindowErrorHeight;

            if (accountError)
            {
                _accountField?.SetError(true);
            }

            if (passwordError)
            {
                _passwordField?.SetError(true);
            }
        }

        /// <summary>
        /// Left column holds the forgot-account link, right column the account-opening button. Both
        /// delegate to events when subscribed.
        /// </summary>
        private Control BuildLinksRow()
        {
            var grid = new FxGrid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Height = 22,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Center
            };

            _forgotPasswordLink = new FxButton
            {
                Content = "忘记账号/密码",
                Variant = GalvaRiaButtonVariant.TextPrimary,
                VerticalAlignment = VerticalAlignment.Center
            };
            _forgotPasswordLink.Bind(
                FxButton.HoverForegroundProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextHover"));
            _forgotPasswordLink.Click += (_, _) => OnForgotAccountOrPasswordRequested();
            Avalonia.Controls.Grid.SetColumn(_forgotPasswordLink, 0);

            var openLink = new FxButton
            {
                Content = "期货开户",
                Variant = GalvaRiaButtonVariant.Secondary,
                VerticalAlignment = VerticalAlignment.Center
            };
            openLink.Bind(
                FxButton.HoverForegroundProperty,
                new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.TextHover"));
            openLink.Click += (_, _) => OnOpenAccountRequested();
            Avalonia.Controls.Grid.SetColumn(openLink, 1);

            grid.Children.Add(_forgotPasswordLink);
            grid.Children.Add(openLink);

            var border = new FxBorder
            {
                Child = grid,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            border.SetPaddingMetrics(
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm,
                ComponentMetricKeys.PaddingNone,
                ComponentMetricKeys.PaddingSm);
            return border;
        }

        /// <summary>
        /// An external handler takes precedence; otherwise the built-in dialog is started without
        /// awaiting it, and its own try/catch handles failures.
        /// </summary>
        private void OnForgotAccountOrPasswordRequested()
        {
            if (ForgotAccountOrPassword != null)
            {
                ForgotAccountOrPassword.Invoke();
                return;
            }

            _ = ShowForgotAccountOrPasswordAsync();
        }

        /// <summary>
        /// Hides the forgot link only for "MoNiSDK". With no company selected the comparison is
        /// true, so the link stays visible.
        /// </summary>
        private void UpdateForgotPasswordLinkVisibility()
        {
            if (_forgotPasswordLink == null)
            {
                return;
            }

            _forgotPasswordLink.IsVisible = _selectedCompany?.CompanyID != "MoNiSDK";
        }

        /// <summary>
        /// With no company selected, shows a prompt to choose one; otherwise it shows the company's
        /// contact dialog.
        /// </summary>
        private async Task ShowForgotAccountOrPasswordAsync()
        {
            try
            {
                var company = _selectedCompany;
                if (company == null)
                {
                    await ShowForgotContactDialogAsync(this, "请先选择期货公司。");
                    return;
                }

                await ShowForgotContactDialogAsync(this, company);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"FuturesLoginWindow.ShowForgotAccountOrPasswordAsync: {ex}");
                // The fallback message omits the phone number. If no company is selected, the
                // exception is only logged.
                if (_selectedCompany != null)
                {
                    await ShowForgotContactDialogAsync(this, BuildForgotContactMessage(_selectedCompany, null));
                }
            }
        }

        /// <summary>
        /// Builds the contact text from the company name and customer phone. A blank name becomes
        /// the generic "current futures company" wording, and a blank phone drops the trailing
        /// number; for example, company "X" with phone "123" gives the sentence ending in
        /// "客服：123。".
        /// </summary>
        internal static string BuildForgotContactMessage(ICompany? company,
            Model.Models.CompanyInfo? companyInfo)
        {
            var companyName = string.IsNullOrWhiteSpace(company?.CompanyName)
                ? "当前期货公司"
                : company.CompanyName;
            return string.IsNullOrWhiteSpace(companyInfo?.CustomerPhone)
                ? $"找回交易账号或密码，请联系{companyName}客服。"
                : $"找回交易账号或密码，请联系{companyName}客服：{companyInfo.CustomerPhone}。";
        }

        /// <summary>
        /// Looks up the customer phone for the company, loading the company info list on first use,
        /// and shows the message dialog. Any failure falls back to the name-only message.
        /// </summary>
        internal static async Task ShowForgotContactDialogAsync(Window owner, ICompany? company)
        {
            try
            {
                if (company == null)
                {
                    await ShowForgotContactDialogAsync(owner, "请先选择期货公司。");
                    return;
                }

                // The company info list is loaded only while it is empty, so later calls reuse
                // what QuerySupport already holds.
                if (QuerySupport.CompanyInfos.Count == 0)
                {
                    await QuerySupport.LoadCompanyInfo();
                }

                // Matches by exact ordinal company name, not by ID. When nothing matches,
                // companyInfo is null and the message has no phone number.
                var companyInfo = QuerySupport.CompanyInfos.Find(
                    info => string.Equals(info.CompanyName, company.CompanyName, StringComparison.Ordinal));
                await ShowForgotContactDialogAsync(owner, BuildForgotContactMessage(company, companyInfo));
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"FuturesLoginWindow.ShowForgotContactDialogAsync: {ex}");
                // The fallback call shows the dialog again outside any handler, so an exception
                // raised there propagates to the caller.
                if (company != null)
                {
                    await ShowForgotContactDialogAsync(owner, BuildForgotContactMessage(company, null));
                }
            }
        }

        /// <summary>
        /// Shows a prepared message as a dialog owned by the given window and completes when that
        /// dialog is closed.
        /// </summary>
        internal static async Task ShowForgotContactDialogAsync(Window owner, string message)
        {
            var dialog = CreateForgotContactDialog(message);
            await ShowOwnedDialogAsync(dialog, owner);
        }

        /// <summary>
        /// Configures a fixed-size dialog centered on its owner, with a single acknowledge button;
        /// Escape also closes it.
        /// </summary>
        internal static GalvaRiaModalDialogWindow CreateForgotContactDialog(string message)
        {
            var dialog = new GalvaRiaModalDialogWindow(
                "找回账号/密码",
                null,
                ForgotContactWindowWidth,
                ForgotContactWindowHeight,
                false,
                default,
                null,
                true);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;

            dialog.ConfigureStandardDialogContent(
                new ForgotContactDialogContent(message),
                GalvaRiaModalDialogFooterConfig.CreatePrimaryOnly("知道了", null, false, GalvaRiaControlSize.Medium, null, 80));
            dialog.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    dialog.Close();
                }
            };

            return dialog;
        }

        /// <summary>
        /// Dialog body consisting of a single wrapping text block with small padding.
        /// </summary>
        private sealed class ForgotContactDialogContent : GalvaRiaModalDialogContentBase
        {
            public ForgotContactDialogContent(string message)
            {
                Content = BuildForgotContactContent(message);
            }

            private static Control BuildForgotContactContent(string message)
            {
                var messageBlock = new FxTextBlock
                {
                    Text = message,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    LineHeight = Themes.Fonts[LineHeightKeys.Height20],
                };
                messageBlock.SetForegroundKey("Brush.TextPrimary");
                messageBlock.SetFontSizeKey(FontKeys.Normal);

                var contentBorder = new FxBorder
                {
                    Child = messageBlock,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
                contentBorder.SetPaddingMetrics(
                    ComponentMetricKeys.PaddingXs,
                    ComponentMetricKeys.PaddingXs,
                    ComponentMetricKeys.PaddingXs,
                    ComponentMetricKeys.PaddingXs);

                return contentBorder;
            }
        }

        /// <summary>
        /// An external handler takes precedence; otherwise the account-opening page is opened.
        /// </summary>
        private void OnOpenAccountRequested()
        {
            if (OpenAccount != null)
            {
                OpenAccount.Invoke();
                return;
            }

            OpenFuturesAccountWindow();
        }

        private void OpenFuturesAccountWindow()
        {
            ExplorerHelper.OpenUrl(BuildOpenAccountPageUrl());
        }

        /// <summary>
        /// The URL is resolved through HttpEndpoints for UrlAccountOpen rather than stored in this
        /// class.
        /// </summary>
        private static string BuildOpenAccountPageUrl()
        {
            return Http.HttpEndpoints.Resolve(Http.UrlType.UrlAccountOpen);
        }

        /// <summary>
        /// The button starts disabled at 0.4 opacity until a selection and input let
        /// UpdateLoginButtonState enable it.
        /// </summary>
        private Control BuildLoginBtn()
        {
            _loginBtn = new FxButton
            {
                Content = "登录",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Large,
                Height = 32,
                FontWeight = FontWeight.Regular,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                Cursor = new Cursor(StandardCursorType.Hand),
                IsEnabled = false,
                Opacity = 0.4   // 初始禁用态
            };
            GalvaRiaAutomation.SetControl(_loginBtn, "交易登录", "使用当前期货公司、账号和密码登录交易", AutomationControlType.Button);
            _loginBtn.CornerRadius = new CornerRadius(Themes.Doubles[ComponentMetricKeys.RadiusSm]);
            _loginBtn.SetFontSizeKey(FontKeys.Medium);
            _loginBtn.SetForegroundKey("Brush.TextPrimary");
            _loginBtn.Click += (_, _) => RunLoginAsync();

            return _loginBtn;
        }

        #endregion

        #region Business Logic

        /// <summary>
        /// Makes sure the shared company list exists and contains one "MoNiSDK" company with a
        /// single simulation counter (ID 1, no API infos), inserted at index 0. Repeated calls add
        /// nothing once the company is present.
        /// </summary>
        internal static void EnsureMoNiCompany()
        {
            CompanyCollection.Companies ??= new List<ICompany>();
            if (!CompanyCollection.Companies.Any(c => c.CompanyID == "MoNiSDK"))
            {
                CompanyCollection.Companies.Insert(0, new Company
                {
                    CompanyID = "MoNiSDK",
                    CompanyName = "模拟交易",
                    CounterList = new List<Counter>
                    {
                        new Counter { CounterID = 1, CounterName = "模拟交易", CounterType = CounterType.Simulation, ApiInfos = new List<ApiInfo>() }
                    }
                });
            }
        }

        /// <summary>
        /// Picks a starting selection from history: the first entry that is not "MoNiContest", or
        /// the first entry of all if every entry is "MoNiContest".
        /// </summary>
        private void LoadLastAccount()
        {
            var allHistoryAccounts = GetAllHistoryAccounts();
            if (allHistoryAccounts == null || !allHistoryAccounts.Any()) return;

            // For history [MoNiContest/…, X/2/"A"], X/2/"A" is chosen; for [MoNiContest/…] alone,
            // that entry is used, and it is then only applied if the company still exists.
            var last = allHistoryAccounts.FirstOrDefault(a => a.CompanyID != "MoNiContest") ?? allHistoryAccounts[0];
            var company = CompanyCollection.Companies?.Find(c => c.CompanyID == last.CompanyID);
            var counter = company?.CounterList?.Find(c => c.CounterID == last.CounterID);

            if (company != null && counter != null)
                SelectCompanyCounter(company, counter, last.Account);
        }

        /// <summary>
        /// The single place where the selection changes. It records company and counter, resets
        /// error UI and the account list, then configures the fields for either "MoNiSDK" or a real
        /// counter. previousAccount is captured first so that the password can be kept when nothing
        /// relevant changed.
        /// </summary>
        private void SelectCompanyCounter(ICompany company, Counter counter, string account)
        {
            var previousAccount = _accountField?.Account?.Trim() ?? "";
            // Compares IDs rather than references, so reselecting the same counter from another
            // source keeps the chosen gateway and possibly the typed password.
            var counterChanged = _selectedCompany?.CompanyID != company?.CompanyID ||
                                 _selectedCounter?.CounterID != counter?.CounterID;

            _selectedCompany = company;
            _selectedCounter = counter;
            // A gateway chosen for one counter does not apply to another, so it is reset here and
            // DoLoginAsync then sends ApiID 0.
            if (counterChanged)
            {
                _selectedApiInfo = null;
            }
            UpdateForgotPasswordLinkVisibility();

            _companyValue!.Text = counter.CounterName;
            _companyValue.SetForegroundKey("Brush.TextPrimary");
            // 公司切换：清除错误提示与账户/密码错误态
            ClearLoginErrorUi(resetFieldErrors: true);

            // 切换公司后先关闭输入框历史账号 Popup
            _accountField?.CloseHistoryPopup();

            // 按新公司/柜台过滤账号下拉列表
            _accountField?.SetHistoryAccounts(
                GetCounterHistoryAccounts(company, counter)
                    .Select(a => a.Account));

            // "MoNiSDK" uses a fixed placeholder password with a read-only password field. The
            // account field is cleared and is editable only for inner users; the account itself
            // arrives from the fetch.
            if (company?.CompanyID == "MoNiSDK")
            {
                var canManualInputMoNi = AllowMoNiManualAccountInput;
                _accountField!.Account = "";
                _accountField!.SetReadOnly(!canManualInputMoNi);
                _passwordField!.SetPassword(MoNiDefaultPassword);
                _passwordField!.SetReadOnly(true);
                _passwordField!.SetVisibilityToggleEnabled(false);
                // The button state is computed here with an empty account. The fetch started next
                // is not awaited, and its finally block recomputes the state once the account
                // arrives.
                UpdateLoginButtonState();

                // 拉取模拟账号
                TryFetchMoNiAccountAsync();
                return;
            }

            // Real counters make both fields editable again, undoing any read-only state left by a
            // previous "MoNiSDK" selection.
            _accountField!.SetReadOnly(false);
            _passwordField!.SetReadOnly(false);
            _passwordField!.SetVisibilityToggleEnabled(true);

            // 未指定账号时默认取该柜台第一个历史账号。
            var selectedAccount = account?.Trim() ?? "";
            // An empty or whitespace account falls back to the counter's first distinct saved
            // account. For example, with saved accounts ["A", "B"] and account "", the field gets
            // "A"; with no history it stays empty.
            if (string.IsNullOrEmpty(selectedAccount))
            {
                selectedAccount = GetCounterHistoryAccounts(company, counter).FirstOrDefault()?.Account ?? "";
            }

            _accountField.Account = selectedAccount;
            // The password is kept only when both counter and account are unchanged. If the
            // account was "A", the counter changes and the account is still "A", the password is
            // cleared; if the counter stays the same and the account stays "A", it is kept.
            if (counterChanged
                || !string.Equals(previousAccount, selectedAccount, StringComparison.Ordinal))
            {
                _passwordField?.ClearPassword();
            }
            UpdateLoginButtonState();
        }

        /// <summary>
        /// Cancels, disposes and forgets the current fetch source. Called before each new fetch and
        /// when the window closes.
        /// </summary>
        private void CleanupMoNiFetchCts()
        {
            _moNiFetchCts?.Cancel();
            _moNiFetchCts?.Dispose();
            _moNiFetchCts = null;
        }

        /// <summary>
        /// 切换到模拟交易后，通过统一获取账号接口拉取最新账号并回填。
        /// 不缓存，每次都请求。请求失败时再依据权限决定账号框可编辑性。
        /// 新请求开始前取消旧请求；finally 仅在 _moNiFetchCts 仍指向自己时才释放并置空。
        /// </summary>
        private async Task TryFetchMoNiAccountAsync()
        {
            // Cancelling the previous source makes its pending continuation return early after its
            // await instead of overwriting the fields.
            CleanupMoNiFetchCts();
            var cts = new CancellationTokenSource();
            _moNiFetchCts = cts;

            // Permission and the starting account are captured before awaiting, so that later
            // edits by an inner user can be detected.
            var allowManualInput = AllowMoNiManualAccountInput;
            var accountAtStart = _accountField?.Account?.Trim() ?? "";
            _accountField?.SetReadOnly(!allowManualInput);

            try
            {
                // The token is not passed to the request, so cancellation only takes effect once
                // the request returns. A null user ID is sent as "".
                var res = await SimulateTrade.GetAccount(Business.Authentication.CurrentUser.UserId ?? "");
                // A newer fetch or a window close has taken over; leaving here keeps the stale
                // result from touching the fields. The finally block still runs.
                if (cts.IsCancellationRequested) return;
                // Only inner users can type, so only they can have edited the account during the
                // request; in that case their entry wins over the fetched one.
                var accountChanged = allowManualInput
                    && !string.Equals(_accountField?.Account?.Trim() ?? "", accountAtStart, StringComparison.Ordinal);
                // Success requires no error flag and non-blank data; otherwise the failure branch
                // runs, which depends on permission.
                if (!res.IsError && !string.IsNullOrWhiteSpace(res.Data))
                {
                    if (!accountChanged)
                    {
                        _accountField!.Account = res.Data;
                    }
                    // 获取账号成功时密码统一使用默认值，账号按权限决定是否只读
                    _passwordField?.SetPassword(MoNiDefaultPassword);
                    _accountField?.SetReadOnly(!allowManualInput);
                    _passwordField?.SetReadOnly(true);
                    _passwordField?.SetVisibilityToggleEnabled(false);
                }
                else
                {
                    // On failure, inner users get an editable, emptied account (unless they
                    // already typed one) with the placeholder password. Everyone else gets both
                    // fields read-only and emptied, so login stays disabled.
                    if (allowManualInput)
                    {
                        _accountField?.SetReadOnly(false);
                        if (!accountChanged)
                        {
                            _accountField!.Account = "";
                        }
                        _passwordField?.SetPassword(MoNiDefaultPassword);
                        _passwordField?.SetReadOnly(true);
                        _passwordField?.SetVisibilityToggleEnabled(false);
                    }
                    else
                    {
                        _accountField?.SetReadOnly(true);
                        _passwordField?.SetReadOnly(true);
                        _passwordField?.SetVisibilityToggleEnabled(false);
                        _accountField!.Account = "";
                        _passwordField?.ClearPassword();
                    }
                }
            }
            catch (Exception ex)
            {
                // A cancelled fetch that throws is ignored for the same reason as above; the
                // logged message includes only the exception message.
                if (cts.IsCancellationRequested) return;
                LogHelper.Trade.LogError($"FuturesLoginWindow 获取模拟账号异常: {ex.Message}");
                if (allowManualInput)
                {
                    _accountField?.SetReadOnly(false);
                    // Clears the account only if it is still what it was when the fetch started,
                    // preserving anything the user typed meanwhile.
                    if (string.Equals(_accountField?.Account?.Trim() ?? "", accountAtStart, StringComparison.Ordinal))
                    {
                        _accountField!.Account = "";
                    }
                    _passwordField?.SetPassword(MoNiDefaultPassword);
                    _passwordField?.SetReadOnly(true);
                    _passwordField?.SetVisibilityToggleEnabled(false);
                }
                else
                {
                    _accountField?.SetReadOnly(true);
                    _passwordField?.SetReadOnly(true);
                    _passwordField?.SetVisibilityToggleEnabled(false);
                    _passwordField?.ClearPassword();
                }
            }
            finally
            {
                // 仅当当前 CTS 仍然是自己正在使用的那个时才 Dispose & 清空；
                // 否则说明新一轮请求已经接管 _moNiFetchCts，由那一侧自己负责释放。
                if (ReferenceEquals(_moNiFetchCts, cts))
                {
                    cts.Dispose();
                    _moNiFetchCts = null;
                }
                // Runs on every outcome, including early returns, so the login button reflects
                // whatever account and password the fetch left behind.
                UpdateLoginButtonState();
            }
        }

        /// <summary>
        /// Opens the full company selector; failures while creating or showing it are logged and
        /// the current selection is left unchanged.
        /// </summary>
        private void OpenCompanySelectWindow()
        {
            Cbas.ReportMouseAction("选择期货公司", GalvaRia.Interface.Cbas.CbasMouseInput.Click, "交易登录框");
            try
            {
                var win = new FuturesCompanySelectWindow(_tradeService.TradeHelperService);
                win.Confirm += (company, counter) =>
                {
                    // An empty account makes SelectCompanyCounter fall back to the first saved
                    // account for the confirmed counter.
                    SelectCompanyCounter(company!, counter!, "");
                };
                win.ShowAppWindow(this);
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"FuturesLoginWindow show company select failed: {ex}");
            }
        }

        /// <summary>
        /// Validates the selection and inputs, then logs in through ITradeLoginService. On success
        /// it saves history, raises LoginSuccess and closes. Password-change error codes lead into
        /// the change dialogs; any other failure shows the returned message.
        /// </summary>
        private async Task DoLoginAsync()
        {
            // Drops a second request while one is running, for example a button click during a
            // login started from the password field.
            if (_isLogging) return;
            ClearLoginErrorUi(resetFieldErrors: true);

            var account = _accountField!.Account?.Trim() ?? "";
            var pwd = _passwordField!.Password;

            var isMoNi = _selectedCompany?.CompanyID == "MoNiSDK";

            var hasError = false;
            var errorMessage = string.Empty;
            // All checks run, so several borders can turn red at once, but errorMessage keeps only
            // the last assignment. With no company, account or password, the password message is
            // the one shown.
            if (_selectedCompany == null || _selectedCounter == null)
            {
                SetCompanyFieldError(true);
                hasError = true;
                errorMessage = "请选择期货公司";
            }

            // "MoNiSDK" skips the account and password checks here; its fields are filled by the
            // fetch and the placeholder password instead.
            if (!isMoNi && string.IsNullOrEmpty(account))
            {
                _accountField.SetError(true);
                hasError = true;
                errorMessage = "请输入资金账号";
            }

            if (!isMoNi && string.IsNullOrEmpty(pwd))
            {
                _passwordField.SetError(true);
                hasError = true;
                errorMessage = "请输入交易密码";
            }

            if (hasError)
            {
                ShowLoginErrorUi(errorMessage);
                return;
            }

            // From this point on, the finally block guarantees that _isLogging and the loading
            // state are reset on every path.
            _isLogging = true;
            SetLoading(true);

            try
            {
                // When no trade service was resolved, the body does nothing and only the loading
                // state is reset in finally.
                if (_tradeService != null)
                {
                    // The credentials are sent as entered, with the account trimmed; ApiID is 0
                    // when no gateway has been chosen for this counter.
                    var brokerAccount = new BrokerAccount
                    {
                        CompanyID = _selectedCompany!.CompanyID,
                        CounterID = _selectedCounter!.CounterID,
                        AccountID = account,
                        Password = pwd,
                        ApiID = _selectedApiInfo?.ApiID ?? 0
                    };

                    var loginService = ServiceLocator.GetService<GalvaRia.Interface.Trade.ITradeLoginService>();
                    // The early return still passes through finally, so the button and close state
                    // are restored.
                    if (loginService == null)
                    {
                        ShowLoginErrorUi("交易登录服务未就绪");
                        return;
                    }

                    // Counters for which IsNativeTestSpeed returns false ask the login service to
                    // prefer a native disconnect.
                    var preferNativeDisconnect = !_tradeService.TradeHelperService.IsNativeTestSpeed(_selectedCounter.CounterType);
                    var ret = await loginService.BeginLoginWithRetry(brokerAccount, true, preferNativeDisconnect);

                    if (!ret.IsError)
                    {
                        var companyName = _selectedCompany?.CompanyName ?? string.Empty;
                        var counterName = _selectedCounter?.CounterName ?? string.Empty;
                        // The success report adds an extra tag for companies that
                        // CompanyCollection.IsMoNi recognises.
                        if (CompanyCollection.IsMoNi(_selectedCompany?.CompanyID))
                        {
                            Cbas.ReportMouseAction("登录成功", GalvaRia.Interface.Cbas.CbasMouseInput.Click, companyName, counterName, "模拟");
                        }
                        else
                        {
                            Cbas.ReportMouseAction("登录成功", GalvaRia.Interface.Cbas.CbasMouseInput.Click, companyName, counterName);
                        }

                        // A blank account (possible for "MoNiSDK") is not written to history, so
                        // the popup never gains empty real-account rows from here.
                        if (!string.IsNullOrWhiteSpace(account))
                        {
                            TradeAccountSelectManager.AddHistoryConfig(new SettingAccount
                            {
                                CompanyID = _selectedCompany!.CompanyID,
                                CounterID = _selectedCounter!.CounterID,
                                Account = account,
                                ApiID = _selectedApiInfo?.ApiID ?? 0
                            });
                        }

                        // The handlers run before the flag and Close. _isLogging is still true
                        // here, which is why _allowCloseWhileLogging must be set for
                        // OnLoginWindowClosing to let the close through.
                        LoginSuccess?.Invoke(brokerAccount);
                        _allowCloseWhileLogging = true;
                        Close();
                    }
                    else if (IsPasswordChangeRequired(ret.ErrorNo))
                    {
                        // The dialogs are awaited first; the message is shown afterwards whether
                        // or not the password was actually changed.
                        await HandlePasswordChangeAsync(ret.ErrorNo, brokerAccount);
                        ShowLoginErrorUi("密码修改完成后请重新登录");
                        // Releases the trader created for this attempt, since the user has to log
                        // in again with the new password.
                        loginService.DisposeTrader(brokerAccount);
                    }
                    else
                    {
                        // When the message mentions account or password terms, both fields are
                        // marked red together; other failures only show the text.
                        var credentialError = IsCredentialLoginError(ret.ErrorMsg);
                        ShowLoginErrorUi(ret.ErrorMsg, accountError: credentialError, passwordError: credentialError);
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("FuturesLoginWindow: " + ex.Message);
                ShowLoginErrorUi(ex.Message);
            }
            finally
            {
                _isLogging = false;
                SetLoading(false);
            }
        }

        /// <summary>
        /// Entry point for the event handlers, which do not await it. It catches anything escaping
        /// DoLoginAsync, resets the login state and shows the message, so no exception is left
        /// unobserved.
        /// </summary>
        private async Task RunLoginAsync()
        {
            try
            {
                await DoLoginAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("FuturesLoginWindow 登录入口异常: " + ex);
                _isLogging = false;
                SetLoading(false);
                if (_errorText != null)
                {
                    ShowLoginErrorUi(ex.Message);
                }
            }
        }

        /// <summary>
        /// Error numbers 2, 3 and 4 lead into password-change dialogs instead of a plain error
        /// message.
        /// </summary>
        private static bool IsPasswordChangeRequired(int errorNo)
        {
            return errorNo is 2 or 3 or 4;
        }

        /// <summary>
        /// 3 asks only for the fund password and 2 only for the trade password. Any other code
        /// reaching here (4) asks for the trade password and then for the fund password, but only
        /// if the trade change succeeded.
        /// </summary>
        private async Task HandlePasswordChangeAsync(int errorNo, BrokerAccount? account)
        {
            if (account == null)
            {
                return;
            }

            if (errorNo == 3)
            {
                await ShowChangePasswordDialogAsync("修改资金密码", isFundPassword: true, account);
            }
            else if (errorNo == 2)
            {
                await ShowChangePasswordDialogAsync("修改交易密码", isFundPassword: false, account);
            }
            else if (await ShowChangePasswordDialogAsync("修改交易密码", isFundPassword: false, account))
            {
                await ShowChangePasswordDialogAsync("修改资金密码", isFundPassword: true, account);
            }
        }

        /// <summary>
        /// Shows a change dialog whose submit callback calls the matching modify method. It returns
        /// true if any submission inside the dialog succeeded, read after the dialog has closed.
        /// </summary>
        private async Task<bool> ShowChangePasswordDialogAsync(string title, bool isFundPassword, BrokerAccount account)
        {
            var changed = false;
            var dialog = new ChangePasswordDialog(
                title,
                async (oldPwd, newPwd) =>
                {
                    var arg = new ModifyPasswordArg
                    {
                        OldPassword = oldPwd,
                        NewPassword = newPwd
                    };
                    var tradeCallerService = ServiceLocator.GetService<GalvaRia.Interface.Trade.ITradeCallerService>();
                    if (tradeCallerService == null)
                    {
                        return new ResultInfo(-1, "交易服务未就绪");
                    }

                    var ret = isFundPassword
                        ? await tradeCallerService.ModifyFundAccountPassword(account, arg)
                        : await tradeCallerService.ModifyUserPassword(account, arg);
                    // A null result or an error leaves changed false; the result is handed back to
                    // the dialog either way so it can react to it.
                    if (ret != null && !ret.IsError)
                    {
                        changed = true;
                    }

                    return ret;
                });
            await dialog.ShowDialog(this);
            return changed;
        }

        /// <summary>
        /// Heuristic: a case-insensitive substring match on account and password wording in Chinese
        /// and English. For example, "user not found" and "密码错误" both count, while "网络超时" does not.
        /// </summary>
        private static bool IsCredentialLoginError(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return false;
            }

            return message.Contains("密码", StringComparison.OrdinalIgnoreCase)
                || message.Contains("口令", StringComparison.OrdinalIgnoreCase)
                || message.Contains("账号", StringComparison.OrdinalIgnoreCase)
                || message.Contains("帐号", StringComparison.OrdinalIgnoreCase)
                || message.Contains("账户", StringComparison.OrdinalIgnoreCase)
                || message.Contains("客户号", StringComparison.OrdinalIgnoreCase)
                || message.Contains("user", StringComparison.OrdinalIgnoreCase)
                || message.Contains("password", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Switches the button text and close button; when loading ends, the enabled state and
        /// opacity are recomputed from the current inputs instead of being simply re-enabled.
        /// </summary>
        private void SetLoading(bool loading)
        {
            ApplyLoginInteractionState(loading);
            _loginBtn!.IsEnabled = !loading;
            _loginBtn!.Content = loading ? "登录中..." : "登录";
            if (!loading)
            {
                UpdateLoginButtonState();
                return;
            }

            // 登录中按钮半透明显示。
            _loginBtn.Opacity = 0.6;
        }

        /// <summary>
        /// Only the close button is toggled here; the close itself is also blocked by
        /// OnLoginWindowClosing while _isLogging is set.
        /// </summary>
        private void ApplyLoginInteractionState(bool isLogging)
        {
            IsCloseButtonEnabled = !isLogging;
        }

        #endregion
    }
}
