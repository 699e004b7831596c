/*
 * Builds the login panel that fills the login window and runs the sign-in paths it offers: account
 * and password, a saved credential, a guest account, and web pages opened in a browser window
 * whose callbacks feed back into the form. The constructor creates the controls and Init lays them
 * out; Loaded then reads the per-install history file and puts the active account into the form. A
 * click, the Enter key, AutoLogin or a web callback goes through OnClickLoginButton to DoLogin,
 * which resolves the password, authenticates, handles risk verification, persists the record and
 * saved credential with rollback on failure, starts the quote connection and awaits the
 * LoginSuccess subscriber. The password input mode and two guard flags keep programmatic checkbox
 * and password changes from re-entering their handlers.
 */
using Avalonia;
using Avalonia.Automation.Peers;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Converters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.Business.Paths;
using GalvaRia.CompositeControl;
using GalvaRia.CompositeControl.Community;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using Path = System.IO.Path;


namespace GalvaRia.Product.LoginBox;

/// <summary>
/// Two-column Grid: a star-sized left column carrying a drag strip, a fixed right column carrying
/// the form, and a background image spanning both behind them. Dispose detaches the handler on the
/// global background-image event and cancels the login token source.
/// </summary>
public class LoginBoxWidget : Grid, IDisposable
{
    /// <summary>
    /// Text shown in the password box when a saved credential stands in for the password.
    /// CanLoginWithStoredCredential requires the box to hold exactly this text, in placeholder
    /// mode, before the stored value is used.
    /// </summary>
    private const string StoredCredentialPlaceholderText = "********";
    private const double SmsLoginWindowWidth = 602;
    private const double SmsLoginWindowHeight = 432;
    private const double ScanLoginWindowWidth = 602;
    private const double ScanLoginWindowHeight = 432;
    private const double ForgetPasswordWindowWidth = 800;
    private const double ForgetPasswordWindowHeight = 700;
    private const double RegisterWindowWidth = 635;
    private const double RegisterWindowHeight = 470;
    private const double WechatLoginWindowWidth = 620;
    private const double WechatLoginWindowHeight = 570;
    private const double QqLoginWindowWidth = 783;
    private const double WeiboLoginWindowWidth = 759;
    private const double WeiboLoginWindowHeight = 471;
    /// <summary>
    /// Compared against the result of CompleteRiskVerificationAsync, and also returned by
    /// HandleRiskVerification as its own failure code, so DoLogin shows it like any other non-zero
    /// authentication result.
    /// </summary>
    private const int RiskVerificationCode = -10510;
    /// <summary>
    /// The two guest codes are compared against the registration result's ErrorCode; -4 is also the
    /// fallback when the service reports code 0 on failure.
    /// </summary>
    private const int GuestRegistrationRepeatedRequestCode = -2;
    private const int GuestRegistrationGenericFailureCode = -4;
    private const string GuestRegistrationGenericFailureMessage = "注册游客账户失败，请稍后重试";
    private const string GuestRegistrationRepeatedRequestMessage = "该设备重复注册多次，请稍后再试";
    /// <summary>
    /// Scenario names passed to the browser options; when no scenario is given, OpenLoginPage falls
    /// back to the window title.
    /// </summary>
    private const string ScanLoginScenario = "ScanLogin";
    private const string RegisterLoginScenario = "RegisterLogin";
    private const double LoginWindowWidth = 960;
    private const double LoginWindowHeight = 600;
    private const double LoginFormColumnWidth = 376;
    private const double LoginFormPanelInset = 8;
    private const double LoginSettingsButtonInset = 12;
    private const string LoginCheckboxBorderBrushKey = "Brush.Black6";
    private const double LoginFormInnerWidth = 304;
    private const double LoginFormContentWidth = 280;
    private const double LoginHeaderBlockHeight = 60;
    private const double LoginFormBlockHeight = 306;
    private const double LoginTopBlockHeight = 393;
    private const double OtherLoginBlockHeight = 103;
    private const double LoginFieldGroupHeight = 74;
    private const double LoginOptionRowHeight = 24;
    private const double LoginActionBlockHeight = 94;
    private const double LoginTopDragStripHeight = 55;

    /// <summary>
    /// Services are resolved once, when the field is initialised. DoLogin and StartGuestLoginAsync
    /// check the auth and quote services for null before use; the credential store is called
    /// without a check.
    /// </summary>
    private readonly IAuthenticationService _authCenter = ServiceLocator.GetService<IAuthenticationService>();
    private readonly IQuoteDataCore _quoteCoreCenter = ServiceLocator.GetService<IQuoteDataCore>();
    private readonly ILoginCredentialStore _credentialStore = ServiceLocator.GetService<ILoginCredentialStore>();
    /// <summary>
    /// Kept as a field so the background-image-changed handler can swap its Source later.
    /// </summary>
    private Image _leftBgImage;
    /// <summary>
    /// Captured in OnLoaded and used as the owner for dialogs, browser windows and message windows;
    /// it stays null until the control is loaded.
    /// </summary>
    private Window _parentWindow;

    /// <summary>
    /// Local copy of LoginManager's auto-login value. It is compared with the checkbox after
    /// authentication so SetAutoValue is only called when the two differ.
    /// </summary>
    private bool _autoLoginFlag = false;
    /// <summary>
    /// Both strings are filled lazily on first read; an empty value means "not computed yet".
    /// </summary>
    private string _userHistoryPath = string.Empty;
    private string _credentialScope = string.Empty;
    private bool _disposedValue;
    /// <summary>
    /// Guard set while code changes the checkboxes, so the checkbox handlers return at once instead
    /// of reacting to their own side effects.
    /// </summary>
    private bool _isApplyingLoginOptionState;
    /// <summary>
    /// Guard set while ApplyPasswordBoxState writes the password box, so OnPasswordChanged keeps
    /// the mode that was just set rather than recomputing it from the text.
    /// </summary>
    private bool _isApplyingPasswordState;
    /// <summary>
    /// Tells a typed password apart from the placeholder for a saved credential; only ManualInput
    /// text is ever sent as a password.
    /// </summary>
    private enum PasswordInputMode
    {
        Empty,
        StoredCredentialPlaceholder,
        ManualInput
    }

    /// <summary>
    /// Account and time of the last credential applied from a web callback. For 15 seconds after
    /// that, a name change to this account keeps the filled password instead of reloading the
    /// history state.
    /// </summary>
    private string _pendingWebLoginCredentialAccount = string.Empty;
    private DateTime _pendingWebLoginCredentialAppliedAt = DateTime.MinValue;
    private PasswordInputMode _passwordInputMode;
    private static readonly FontFamily LoginFontFamily = new("PingFang SC, Microsoft YaHei UI, Noto Sans CJK SC, Sans");
    /// <summary>
    /// Evaluated once per process: on Windows the form shows its own settings, minimise and close
    /// buttons; elsewhere only the settings button.
    /// </summary>
    private static readonly bool UseWindowsCaptionActionBar = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    /// <summary>
    /// One token source for the widget's lifetime. Every login attempt and the LoginSuccess
    /// callback receive its token, and Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource _loginCts;
    /// <summary>
    /// Incremented atomically per attempt to number the perf traces, so the first attempt gets 1.
    /// </summary>
    private int _loginAttemptSequence;
    private readonly FxTextBlock _loginStatusLabel;
    private readonly DockPanel _dockInputArea;
    private readonly DockPanel _dockLoadingArea;
    private readonly LoginDataFlowLoadingControl _loginLoadingAnimation;
    private readonly StackPanel _toolDock;
    private readonly StackPanel _otherLoginWaysGrid;
    private readonly DockPanel _errorDock;
    private readonly FxTextBlock _freeRegisterLabel;
    private readonly FxTextBlock _forgetPassWordLabel;
    private LoginTextPillButton _smsLoginButton;
    private readonly OtherLoginButton _wechatLoginButton;
    private readonly OtherLoginButton _qqLoginButton;
    private readonly OtherLoginButton _weiboLoginButton;
    private readonly OtherLoginButton _scanLoginButton;
    private readonly OtherLoginButton _guestLoginButton;
    /// <summary>
    /// Computed once in the constructor; it decides both whether the WeChat, QQ and Weibo buttons
    /// are added and whether their handlers are attached and detached.
    /// </summary>
    private readonly bool _showThirdPartyLoginButtons;
    private readonly UserNameTextBox _userNameBox;
    private readonly PasswordTextBox _passWordBox;
    private readonly FxCheckBox _savePasswordCheckbox;
    private readonly FxCheckBox _autoLoginCheckbox;
    private readonly LoginButton _loginButton;

    /// <summary>
    /// 用户输入的账户名
    /// </summary>
    public string UserName { get; set; }

    /// <summary>
    /// 用户输入的密码
    /// </summary>
    public string Password { get; set; }

    /// <summary>
    /// 用户登录历史记录
    /// </summary>
    public UserRecordHistory UserRecordHistory { get; } = new();

    /// <summary>
    /// 用户历史记录文件路径，执行个性化概念
    /// </summary>
    public string UserHistoryPath
    {
        get
        {
            // Computed on first use and cached, so the history file name is derived only once per
            // widget.
            if (_userHistoryPath.Length == 0)
                _userHistoryPath = GetUserHistoryPath();
            return _userHistoryPath;
        }
    }

    private string CredentialScope
    {
        get
        {
            // Derived from the history file name without its extension, e.g. a file named
            // h-login-history.json gives the fixed prefix followed by h-login-history. Each
            // install directory therefore gets its own credential scope.
            if (_credentialScope.Length == 0)
                _credentialScope = "GalvaRia.Login." + Path.GetFileNameWithoutExtension(UserHistoryPath);
            return _credentialScope;
        }
    }

    /// <summary>
    /// Raised from InvokeLoginSuccess; the subscriber must return a Task, and a missing subscriber
    /// or a null Task both count as a failed login.
    /// </summary>
    public event LoginOkHandler LoginSuccess;
    public event Action QuotePacketCaptureRequested;

    /// <summary>
    /// Each control is created here before Init runs, because Init and its helpers lay out and wire
    /// these instances and several fields are readonly.
    /// </summary>
    public LoginBoxWidget()
    {
        _loginCts = new CancellationTokenSource();
        _loginStatusLabel = new FxTextBlock();
        _dockInputArea = new DockPanel();
        _dockLoadingArea = new DockPanel { IsVisible = false };
        _loginLoadingAnimation = new LoginDataFlowLoadingControl();
        _toolDock = new StackPanel { Orientation = Orientation.Horizontal };
        _otherLoginWaysGrid = new StackPanel { Orientation = Orientation.Vertical };
        _errorDock = new DockPanel { IsVisible = false };
        _freeRegisterLabel = new FxTextBlock();
        _forgetPassWordLabel = new FxTextBlock();
        _smsLoginButton = new LoginTextPillButton(FigmaIconKeys.LoginMail20, "短信登录", "LoginBox.FormMutedText", "LoginBox.FormLink");
        _wechatLoginButton = new OtherLoginButton(FigmaIconKeys.LoginWechat20, "微信登录");
        _qqLoginButton = new OtherLoginButton(FigmaIconKeys.LoginQq20, "QQ登录");
        _weiboLoginButton = new OtherLoginButton(FigmaIconKeys.LoginWeibo20, "微博登录");
        _scanLoginButton = new OtherLoginButton(FigmaIconKeys.LoginQrCode20, "扫码登录");
        _guestLoginButton = new OtherLoginButton(FigmaIconKeys.LoginUsers20, "游客登录");
        // Read before Init, which checks it while building the other-login row and subscribing
        // events.
        _showThirdPartyLoginButtons = ShouldShowThirdPartyLoginButtons();
        _userNameBox = new UserNameTextBox();
        _passWordBox = new PasswordTextBox();
        _savePasswordCheckbox = new FxCheckBox();
        _autoLoginCheckbox = new FxCheckBox();
        _loginButton = new LoginButton();
        Init();
    }

    /// <summary>
    /// BeginInit and EndInit bracket the whole build so the grid's layout is batched until every
    /// child is added.
    /// </summary>
    private void Init()
    {
        BeginInit();

        GalvaRiaAutomation.SetControl(this, "登录窗口", "输入账号密码，或选择其他登录方式", AutomationControlType.Window);
        GalvaRiaAutomation.SetContent(_loginStatusLabel, "登录状态", "显示当前登录进度或结果", AutomationControlType.Text);
        GalvaRiaAutomation.SetControl(_freeRegisterLabel, "注册账号", "打开账号注册页面", AutomationControlType.Button);
        GalvaRiaAutomation.SetControl(_forgetPassWordLabel, "忘记密码", "打开找回密码页面", AutomationControlType.Button);
        GalvaRiaAutomation.SetControl(_savePasswordCheckbox, "记住密码", "保存当前账号的登录凭据", AutomationControlType.CheckBox);
        GalvaRiaAutomation.SetControl(_autoLoginCheckbox, "自动登录", "下次启动时自动登录当前账号", AutomationControlType.CheckBox);

        FlowDirection = FlowDirection.LeftToRight;
        _loginStatusLabel?.SetFontSizeKey(FontKeys.Big);
        _loginStatusLabel?.SetForegroundKey("LoginBox.FormMutedText");
        this.SetBackgroundKey("LoginBox.PageBackground");

        // Left column takes the remaining width; right column is fixed at the form width of 376.
        this.AddColumns(GridLength.Star, new GridLength(LoginFormColumnWidth));
        this.AddRows(GridLength.Star);

        // An empty or blank configured path falls back to the bundled image under the
        // application's res/img folder.
        var bgImagePath = AppearanceSettingsManager.Instance.GetLoginLeftBgImagePath();
        var imagePath = string.IsNullOrWhiteSpace(bgImagePath)
            ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "img", "login_left_bg.png")
            : bgImagePath;
        _leftBgImage = ImageHelper.GetImageByFilePath(imagePath);
        _leftBgImage.Stretch = Stretch.Fill;
        _leftBgImage.Width = LoginWindowWidth;
        _leftBgImage.Height = LoginWindowHeight;
        _leftBgImage.HorizontalAlignment = HorizontalAlignment.Left;
        _leftBgImage.VerticalAlignment = VerticalAlignment.Top;
        // Spans both columns and is added first, so it lies behind the left panel and the form
        // border.
        Grid.SetColumnSpan(_leftBgImage, 2);
        Children.Add(_leftBgImage);

        // Column 0 only holds a drag strip, letting the window be moved by pressing on the
        // picture.
        this.AddElement(CreateLeftPanel(), 0, 0, 1, 1);
        AppearanceSettingsManager.Instance.LoginLeftBgImageChanged += OnLoginLeftBgImageChanged;

        FxStackPanel widget = new()
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Top,
            Spacing = 32
        };
        // The padded content, the drag strip and the action bar are stacked in one grid cell, so
        // the bar and strip overlay the top of the form.
        FxGrid formRoot = new();
        formRoot.Children.Add(
            new Border
            {
                Padding = new Thickness(32, 44, 32, LoginSettingsButtonInset),
                Child = widget
            });
        formRoot.Children.Add(CreateTopDragStrip());
        formRoot.Children.Add(CreateWindowActionBar());

        FxBorder backgroundBorder = new()
        {
            Margin = new Thickness(0, 8, 8, 8),
            CornerRadius = new(6),
            Child = formRoot
        };
        backgroundBorder.SetBackgroundKey("LoginBox.FormPanelBackground");
        this.AddElement(backgroundBorder, 1, 0, 1, 1);

        FxStackPanel formBlock = new()
        {
            Orientation = Orientation.Vertical,
            Width = LoginFormInnerWidth,
            Height = LoginTopBlockHeight,
            Spacing = 24
        };
        formBlock.Children.Add(CreateTitleHeader());
        formBlock.Children.Add(CreateFormSection());
        widget.Children.Add(formBlock);
        // Must run before the border below takes _otherLoginWaysGrid as its child, since it fills
        // that panel.
        InitOtherLoginWaysGrid();
        widget.Children.Add(new Border
        {
            Width = LoginFormInnerWidth,
            Height = OtherLoginBlockHeight,
            Padding = new(0, LoginSettingsButtonInset, 0, LoginOptionRowHeight),
            Child = _otherLoginWaysGrid
        });
        // The password box is empty at this point, so the button starts disabled; OnLoaded later
        // recomputes it from the history.
        _loginButton.LoginEnable = _passWordBox.Text.Length != 0;
        // Handlers are attached only after all controls exist and are laid out.
        SubscribeEvents();

        EndInit();
    }

    /// <summary>
    /// Attaches every form handler. UnsubscribeEvents mirrors this list, while the scan button's
    /// handler is attached in InitOtherLoginWaysGrid.
    /// </summary>
    private void SubscribeEvents()
    {
        KeyDown += OnKeyDown;
        _passWordBox.textBox.TxtMain.TextChanged += OnPasswordChanged;
        _passWordBox.textBox.TxtMain.GotFocus += OnPasswordBoxGotFocus;
        ((Interactive)_passWordBox).AddHandler(InputElement.KeyDownEvent, OnPasswordKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        ((Interactive)_userNameBox).AddHandler(InputElement.KeyDownEvent, OnUserNameKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);
        _userNameBox.TextBox.TxtMain.TextChanged += OnUserNameChanged;
        _userNameBox.UserSelected += OnUserRecordSelected;
        _userNameBox.UserDeleted += OnUserRecordDeleted;
        _savePasswordCheckbox.IsCheckedChanged += OnSavePasswordCheckedChanged;
        _autoLoginCheckbox.IsCheckedChanged += OnAutoLoginCheckedChanged;
        _loginButton.LoginAreaButton.PointerPressed += OnLoginButtonPressed;
        _forgetPassWordLabel.PointerPressed += OnForgetPasswordPressed;
        _freeRegisterLabel.PointerPressed += OnFreeRegisterPressed;
        _smsLoginButton.PointerPressed += OnSmsLoginPressed;
        if (_showThirdPartyLoginButtons)
        {
            _qqLoginButton.PointerPressed += OnQqLoginPressed;
            _wechatLoginButton.PointerPressed += OnWechatLoginPressed;
            _weiboLoginButton.PointerPressed += OnWeiboLoginPressed;
        }
        _guestLoginButton.PointerPressed += OnGuestLoginPressed;
        // Loaded is attached here; OnUnloaded removes itself through UnsubscribeEvents.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>
    /// Detaches the handlers set by SubscribeEvents plus the scan button handler. It is called from
    /// OnUnloaded, after the children are cleared.
    /// </summary>
    private void UnsubscribeEvents()
    {
        KeyDown -= OnKeyDown;
        _loginButton.LoginAreaButton.PointerPressed -= OnLoginButtonPressed;
        _passWordBox.textBox.TxtMain.TextChanged -= OnPasswordChanged;
        _passWordBox.textBox.TxtMain.GotFocus -= OnPasswordBoxGotFocus;
        ((Interactive)_passWordBox).RemoveHandler(InputElement.KeyDownEvent, OnPasswordKeyDown);
        ((Interactive)_userNameBox).RemoveHandler(InputElement.KeyDownEvent, OnUserNameKeyDown);
        _userNameBox.TextBox.TxtMain.TextChanged -= OnUserNameChanged;
        _userNameBox.UserSelected -= OnUserRecordSelected;
        _userNameBox.UserDeleted -= OnUserRecordDeleted;
        _savePasswordCheckbox.IsCheckedChanged -= OnSavePasswordCheckedChanged;
        _autoLoginCheckbox.IsCheckedChanged -= OnAutoLoginCheckedChanged;
        _forgetPassWordLabel.PointerPressed -= OnForgetPasswordPressed;
        _freeRegisterLabel.PointerPressed -= OnFreeRegisterPressed;
        _smsLoginButton.PointerPressed -= OnSmsLoginPressed;
        if (_showThirdPartyLoginButtons)
        {
            _qqLoginButton.PointerPressed -= OnQqLoginPressed;
            _wechatLoginButton.PointerPressed -= OnWechatLoginPressed;
            _weiboLoginButton.PointerPressed -= OnWeiboLoginPressed;
        }
        _scanLoginButton.PointerPressed -= OnScanLoginPressed;
        _guestLoginButton.PointerPressed -= OnGuestLoginPressed;
        Unloaded -= OnUnloaded;
    }

    /// <summary>
    /// Fixed 584 by 600 panel with only a drag strip, so the left image area can move the window.
    /// </summary>
    private Control CreateLeftPanel()
    {
        const double BoardWidth = 584;
        const double BoardHeight = 600;

        FxGrid rootPanel = new()
        {
            Width = BoardWidth,
            Height = BoardHeight
        };
        rootPanel.Children.Add(CreateTopDragStrip());

        return rootPanel;
    }

    private void OnTopDragStripPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Only a left-button press starts a window drag; other buttons fall through.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        if (TopLevel.GetTopLevel(this) is Window window)
            window.BeginMoveDrag(e);
    }

    /// <summary>
    /// Posted to the UI thread, so the source swap always happens there; the check inside skips it
    /// once the widget has been disposed.
    /// </summary>
    private void OnLoginLeftBgImageChanged(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_disposedValue || _leftBgImage == null)
                return;

            var bgImagePath = AppearanceSettingsManager.Instance.GetLoginLeftBgImagePath();
            var imagePath = string.IsNullOrWhiteSpace(bgImagePath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "img", "login_left_bg.png")
                : bgImagePath;

            // A missing file clears the image rather than throwing.
            _leftBgImage.Source = File.Exists(imagePath) ? new Bitmap(imagePath) : null;
        });
    }

    /// <summary>
    /// Title on top, then the error row, which stays hidden until LoginFailed shows it.
    /// </summary>
    private FxDockPanel CreateTitleDock()
    {
        FxDockPanel widget = new()
        {
            LastChildFill = false
        };
        FxDockPanel titleDock = new()
        {
            LastChildFill = false
        };
        FxTextBlock titleLabel = new()
        {
            Text = "登录期货通",
            FlowDirection = FlowDirection.LeftToRight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 36,
            LineHeight = 34,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
        };
            titleLabel.SetFontSizeKey(FontKeys.Biggest);
            titleLabel.Bind(
                TextBlock.ForegroundProperty,
                new DynamicResourceExtension("LoginBox.FormPrimaryText"));
        titleDock.AddChild(titleLabel, Dock.Top);
        widget.AddChild(titleDock, Dock.Top);
        GalvaRiaIcon errorIcon = new(FigmaIconKeys.FillError24, "Brush.IconActive", "Brush.IconActive")
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 2, 4, 0)
        };
        FxTextBlock errorLabel = new()
        {
            Text = "登录失败",
            FlowDirection = FlowDirection.LeftToRight,
            TextWrapping = TextWrapping.Wrap,
        };
        errorLabel.SetForegroundKey("Brush.TextActive");
        errorLabel.SetFontSizeKey(FontKeys.Small);
        _errorDock.AddChild(errorIcon, Dock.Left);
        _errorDock.AddChild(errorLabel, Dock.Left);
        widget.AddChild(_errorDock, Dock.Top);
        return widget;
    }

    private Control CreateTitleHeader()
    {
        return new Border
        {
            Width = LoginFormInnerWidth,
            Height = LoginHeaderBlockHeight,
            Padding = new(11, LoginSettingsButtonInset, 11, LoginSettingsButtonInset),
            Child = CreateTitleDock()
        };
    }

    /// <summary>
    /// Picks the caption bar on Windows and the lone settings button elsewhere.
    /// </summary>
    private Control CreateWindowActionBar()
    {
        return UseWindowsCaptionActionBar ? CreateWindowsCaptionActionBar() : CreateSettingsButton();
    }

    /// <summary>
    /// The transparent background keeps the strip hit-testable; a strip with no background would
    /// not receive pointer presses.
    /// </summary>
    private Control CreateTopDragStrip()
    {
        FxBorder dragStrip = new()
        {
            Height = LoginTopDragStripHeight,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent
        };
        dragStrip.PointerPressed += OnTopDragStripPointerPressed;
        return dragStrip;
    }

    /// <summary>
    /// Settings, minimise and close buttons in a right-aligned row at the top of the form.
    /// </summary>
    private Control CreateWindowsCaptionActionBar()
    {
        Button settingsButton = CreateSettingsButtonCore(isCaptionStyle: true);
        settingsButton.Margin = new(0, 0, 4, 0);

        Button minimizeButton = CreateLoginCaptionButton(
            iconKey: FigmaIconKeys.CommonMinus24,
            toolTip: "最小化",
            defaultFillKey: "LoginBox.FormMutedText",
            hoverFillKey: "LoginBox.FormPrimaryText",
            isCloseButton: false
        );
        minimizeButton.Click += OnMinimizeWindowClicked;

        Button closeButton = CreateLoginCaptionButton(
            iconKey: FigmaIconKeys.CommonClose24,
            toolTip: "关闭",
            defaultFillKey: "LoginBox.FormMutedText",
            hoverFillKey: "LoginBox.FormPrimaryText",
            isCloseButton: true
        );
        closeButton.Click += OnCloseWindowClicked;

        FxStackPanel captionActionPanel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new(0, 8, 8, 0)
        };
        captionActionPanel.Children.Add(settingsButton);
        captionActionPanel.Children.Add(minimizeButton);
        captionActionPanel.Children.Add(closeButton);
        return captionActionPanel;
    }

    /// <summary>
    /// Square 32 by 28 button around a 14-pixel icon. The icon ignores hit-testing so the button
    /// gets the pointer events; on hover the close button turns the error colour and others the
    /// hover surface colour.
    /// </summary>
    private static Button CreateLoginCaptionButton(
        string iconKey,
        string toolTip,
        string defaultFillKey,
        string hoverFillKey,
        bool isCloseButton)
    {
        GalvaRiaIcon icon = new(iconKey, defaultFillKey, hoverFillKey)
        {
            Width = 14,
            Height = 14,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };

        Button button = new()
        {
            Width = 32,
            Height = 28,
            Padding = new(0),
            BorderThickness = new(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Content = icon
        };

        ToolTip.SetTip(button, toolTip);
        button.SetBackgroundKey("Brush.Transparent");
        button.PointerEntered += (_, _) =>
        {
            icon.FillColorKey = hoverFillKey;
            button.SetBackgroundKey(isCloseButton ? "Brush.StatusError100" : "Brush.SurfaceHover");
        };
        button.PointerExited += (_, _) =>
        {
            icon.FillColorKey = defaultFillKey;
            // The local Background value is cleared before the resource key is set again, so the
            // transparent key takes effect after hover.
            button.ClearValue(TemplatedControl.BackgroundProperty);
            button.SetBackgroundKey("Brush.Transparent");
        };

        return button;
    }

    private Control CreateSettingsButton()
    {
        Button settingsButton = CreateSettingsButtonCore(isCaptionStyle: false);
        settingsButton.Margin = new(0, LoginSettingsButtonInset, LoginSettingsButtonInset, 0);
        settingsButton.HorizontalAlignment = HorizontalAlignment.Right;
        settingsButton.VerticalAlignment = VerticalAlignment.Top;
        return settingsButton;
    }

    /// <summary>
    /// Caption style is 44 wide and 28 high with horizontal padding to match the caption buttons;
    /// the plain style is 36 by 20 without padding.
    /// </summary>
    private Button CreateSettingsButtonCore(bool isCaptionStyle)
    {
        FxTextBlock settingsLabel = new()
        {
            Text = "设置",
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
        };
        settingsLabel.SetFontSizeKey(FontKeys.Smaller);
        settingsLabel.Bind(
            TextBlock.ForegroundProperty,
            new DynamicResourceExtension("LoginBox.FormSettingsText"));

        Button settingsButton = new()
        {
            MinWidth = isCaptionStyle ? 44 : 36,
            Height = isCaptionStyle ? 28 : 20,
            Padding = isCaptionStyle ? new Thickness(8, 0) : new Thickness(0),
            BorderThickness = new(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Cursor = new(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            Content = settingsLabel
        };

        ToolTip.SetTip(settingsButton, "全局设置");
        settingsButton.SetBackgroundKey("Brush.Transparent");
        settingsButton.PointerEntered += (_, _) =>
            settingsButton.SetBackgroundKey("Brush.SurfaceHover");
        settingsButton.PointerExited += (_, _) =>
        {
            settingsButton.ClearValue(TemplatedControl.BackgroundProperty);
            settingsButton.SetBackgroundKey("Brush.Transparent");
        };

        settingsButton.Click += OnGlobalSettingsClicked;
        return settingsButton;
    }

    /// <summary>
    /// Opens the settings dialog, seeded with the current account text, as a modeless window; an
    /// exception is only logged.
    /// </summary>
    private void OnGlobalSettingsClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        try
        {
            Settings.LoginGeneralSettingsDialog dialog = new(_userNameBox.Text);
            dialog.ShowDetachedModeless(_parentWindow);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"Open login general settings dialog failed: {ex}");
        }
    }

    private void OnMinimizeWindowClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// Closing the top-level window ends the login screen; no further cleanup happens here.
    /// </summary>
    private void OnCloseWindowClicked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
        {
            window.Close();
        }
    }

    /// <summary>
    /// Builds the account, password and option rows plus the login button and register link. The
    /// input dock and the loading dock share one grid cell, and BeforeLogin and LoginFailed flip
    /// their visibility to switch between them.
    /// </summary>
    private Control CreateFormSection()
    {
        StackPanel accountPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4
        };
        _userNameBox.Width = LoginFormContentWidth;
        accountPanel.Children.Add(CreateFieldLabel("账号"));
        accountPanel.Children.Add(_userNameBox);
        Border accountSection = new()
        {
            Width = LoginFormContentWidth,
            Height = LoginFieldGroupHeight,
            Padding = new(0, 4, 0, 4),
            Child = accountPanel
        };

        StackPanel passwordPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 4
        };
        _passWordBox.Width = LoginFormContentWidth;
        passwordPanel.Children.Add(CreatePasswordHeader());
        passwordPanel.Children.Add(_passWordBox);
        Border passwordSection = new()
        {
            Width = LoginFormContentWidth,
            Height = LoginFieldGroupHeight,
            Padding = new(0, 4, 0, 4),
            Child = passwordPanel
        };

        FxGrid optionsGrid = new()
        {
            Width = LoginFormContentWidth,
        };
        optionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        optionsGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        optionsGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        _savePasswordCheckbox.Content = "记住密码";
        _autoLoginCheckbox.Content = "下次自动登录";
        _savePasswordCheckbox.FontFamily = _autoLoginCheckbox.FontFamily = LoginFontFamily;
        _savePasswordCheckbox.FontWeight = _autoLoginCheckbox.FontWeight = FontWeight.Normal;
        _savePasswordCheckbox.SetFontSizeKey(FontKeys.Smallest);
        _autoLoginCheckbox.SetFontSizeKey(FontKeys.Smallest);
        _savePasswordCheckbox.SetForegroundKey("LoginBox.FormPrimaryText");
        _autoLoginCheckbox.SetForegroundKey("LoginBox.FormPrimaryText");
        _savePasswordCheckbox.OverrideBrushToken(
            "avalonia.selection.checkBox",
            "border",
            LoginCheckboxBorderBrushKey
        );
        _autoLoginCheckbox.OverrideBrushToken(
            "avalonia.selection.checkBox",
            "border",
            LoginCheckboxBorderBrushKey
        );
        optionsGrid.AddElement(_savePasswordCheckbox, 0, 0, 1, 1);
        optionsGrid.AddElement(_autoLoginCheckbox, 2, 0, 1, 1);
        Border optionsSection = new()
        {
            Width = LoginFormContentWidth,
            Height = LoginOptionRowHeight,
            Padding = new(0, 4, 0, 4),
            Child = optionsGrid
        };

        FxStackPanel actionPanel = new()
        {
            Width = LoginFormContentWidth,
            Orientation = Orientation.Vertical,
            Spacing = 8
        };
        actionPanel.Children.Add(accountSection);
        actionPanel.Children.Add(passwordSection);
        actionPanel.Children.Add(optionsSection);
        // Cleared before adding so the input dock holds exactly one panel.
        _dockInputArea.Children.Clear();
        _dockInputArea.AddChild(actionPanel, Dock.Top);
        _dockLoadingArea.AddChild(_loginLoadingAnimation, Dock.Top);
        _dockLoadingArea.AddChild(_loginStatusLabel, Dock.Top);
        FxGrid loginSwitchGrid = new();
        loginSwitchGrid.Children.Add(_dockInputArea);
        loginSwitchGrid.Children.Add(_dockLoadingArea);

        InitToolDock();
        _toolDock.Margin = new(0, 8, 0, 0);

        // Row 0 takes the rest of the height for the form or the loading view, row 1 is the
        // 44-pixel login button, row 2 is the register link.
        Grid rightPanel = new()
        {
            RowDefinitions = new RowDefinitions("*,44,Auto")
        };
        Grid.SetRow(loginSwitchGrid, 0);
        Grid.SetRow(_loginButton, 1);
        Grid.SetRow(_toolDock, 2);
        rightPanel.Children.Add(loginSwitchGrid);
        rightPanel.Children.Add(_loginButton);
        rightPanel.Children.Add(_toolDock);

        return new Border
        {
            Width = LoginFormInnerWidth,
            Height = LoginFormBlockHeight,
            Padding = new(LoginSettingsButtonInset, 8, LoginSettingsButtonInset, 8),
            Child = rightPanel
        };
    }

    private static Control CreateFieldLabel(string text)
    {
        FxTextBlock label = new()
        {
            Text = text,
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
        };
        label.SetFontSizeKey(FontKeys.Smaller);
        label.SetForegroundKey("LoginBox.FormPrimaryText");
        return label;
    }

    /// <summary>
    /// Password label on the left and the forgot-password link docked right on the same line.
    /// </summary>
    private Control CreatePasswordHeader()
    {
        FxDockPanel header = new()
        {
            LastChildFill = false
        };

        FxTextBlock titleLabel = new()
        {
            Text = "密码",
            FlowDirection = FlowDirection.LeftToRight,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
        };
        titleLabel.SetFontSizeKey(FontKeys.Smaller);
        titleLabel.SetForegroundKey("LoginBox.FormPrimaryText");
        header.AddChild(titleLabel, Dock.Left);

        _forgetPassWordLabel.Text = "忘记密码?";
        _forgetPassWordLabel.SetForegroundKey("LoginBox.FormLink");
        _forgetPassWordLabel.SetFontSizeKey(FontKeys.Smaller);
        _forgetPassWordLabel.Hover();
        header.AddChild(_forgetPassWordLabel, Dock.Right);

        return header;
    }

    /// <summary>
    /// Adds the hint text and the register link side by side; only the link has a press handler.
    /// </summary>
    private void InitToolDock()
    {
        FxTextBlock freeRegisterHintLabel = new()
        {
            Text = "还没有账号？",
            Width = 72,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
            FlowDirection = FlowDirection.LeftToRight,
            VerticalAlignment = VerticalAlignment.Center,
        };
        freeRegisterHintLabel.SetForegroundKey("LoginBox.FormMutedText");
        freeRegisterHintLabel.SetFontSizeKey(FontKeys.Smaller);
        _toolDock.Children.Add(freeRegisterHintLabel);

        _freeRegisterLabel.Text = "去注册";
        _freeRegisterLabel.Width = 36;
        _freeRegisterLabel.FontFamily = LoginFontFamily;
        _freeRegisterLabel.FontWeight = FontWeight.Normal;
        _freeRegisterLabel.SetForegroundKey("LoginBox.FormLink");
        _freeRegisterLabel.SetFontSizeKey(FontKeys.Smaller);
        _toolDock.Children.Add(_freeRegisterLabel);
        _freeRegisterLabel.Hover();
    }

    /// <summary>
    /// Fills the vertical panel with the divider title and the button row. SMS, scan and guest
    /// buttons are always added; the three third-party buttons only when the channel allows them.
    /// </summary>
    private void InitOtherLoginWaysGrid()
    {
        // 第一行：使用其他登录方式 ——————— 两行分割线
        _otherLoginWaysGrid.Children.Add(CreateOtherLoginTitle());

        // 第二行：可用的第三方登录方式图标
        FxStackPanel loginWayCollection = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5.6,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        loginWayCollection.Children.Add(_smsLoginButton);
        if (_showThirdPartyLoginButtons)
        {
            loginWayCollection.Children.Add(_wechatLoginButton);
            loginWayCollection.Children.Add(_qqLoginButton);
            loginWayCollection.Children.Add(_weiboLoginButton);
        }
        loginWayCollection.Children.Add(_scanLoginButton);
        loginWayCollection.Children.Add(_guestLoginButton);
        _otherLoginWaysGrid.Children.Add(loginWayCollection);
        // The scan handler is attached here instead of in SubscribeEvents, but UnsubscribeEvents
        // still removes it.
        _scanLoginButton.PointerPressed += OnScanLoginPressed;
    }


    /// <summary>
    /// Returns true when no distribution channel service is registered; otherwise hides the
    /// third-party buttons only for the MacAppStore channel.
    /// </summary>
    private static bool ShouldShowThirdPartyLoginButtons()
    {
        var distributionChannelService = ServiceLocator.TryGetService<IDistributionChannelService>();
        if (distributionChannelService == null)
            return true;

        return distributionChannelService.CurrentChannel != DistributionChannel.MacAppStore;
    }

    /// <summary>
    /// Two star columns hold stretched lines and an auto column holds the 80-wide caption, so the
    /// lines grow equally on either side.
    /// </summary>
    private static Control CreateOtherLoginTitle()
    {
        FxGrid lineGrid = new();
        lineGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        lineGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        lineGrid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        lineGrid.VerticalAlignment = VerticalAlignment.Center;
        Line line1 = new()
        {
            StartPoint = new(0, 0),
            EndPoint = new(1, 0),
            Stretch = Stretch.Fill,
            VerticalAlignment = VerticalAlignment.Center,
        };
            line1.Bind(
                Shape.StrokeProperty,
                new DynamicResourceExtension("LoginBox.FormBorder"));
        Line line2 = new()
        {
            StartPoint = new(0, 0),
            EndPoint = new(1, 0),
            Stretch = Stretch.Fill,
            VerticalAlignment = VerticalAlignment.Center,
        };
            line2.Bind(
                Shape.StrokeProperty,
                new DynamicResourceExtension("LoginBox.FormBorder"));
        FxTextBlock tipsLabel = new()
        {
            Width = 80,
            Text = "使用其他登录方式",
            TextAlignment = TextAlignment.Center,
            FontFamily = LoginFontFamily,
            FontWeight = FontWeight.Normal,
            FlowDirection = FlowDirection.LeftToRight,
            Margin = new(8, 0),
        };
        tipsLabel.SetFontSizeKey(FontKeys.Smallest);
        tipsLabel.SetForegroundKey("LoginBox.FormMutedText");
        lineGrid.AddElement(line1, 0, 0, 1, 1);
        lineGrid.AddElement(tipsLabel, 1, 0, 1, 1);
        lineGrid.AddElement(line2, 2, 0, 1, 1);
        return new Border
        {
            Width = LoginFormInnerWidth,
            Height = 31,
            Padding = new(LoginSettingsButtonInset, 8, LoginSettingsButtonInset, 8),
            Child = lineGrid
        };
    }

    #region UI Event Handling
    private void OnLoginButtonPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marked handled so the press does not bubble further after the login starts.
        e.Handled = true;
        OnClickLoginButton(triggerSource: "button");
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Enter only starts a login while the login button itself is enabled, so a disabled form
        // ignores the key.
        if (e.Key == Key.Enter && _loginButton.LoginAreaButton.IsEnabled)
            OnClickLoginButton(triggerSource: "enter-key");
    }

    private void OnPasswordChanged(object? sender, EventArgs e)
    {
        // Recomputes the mode from the text unless a programmatic write is in progress. Examples:
        // blank text gives Empty; placeholder mode with exactly "********" stays placeholder;
        // editing that to "********1", or typing "********" from Empty, gives ManualInput.
        if (!_isApplyingPasswordState)
            _passwordInputMode = string.IsNullOrWhiteSpace(_passWordBox.Text)
                ? PasswordInputMode.Empty
                : _passwordInputMode == PasswordInputMode.StoredCredentialPlaceholder &&
                  string.Equals(_passWordBox.Text, StoredCredentialPlaceholderText, StringComparison.Ordinal)
                    ? PasswordInputMode.StoredCredentialPlaceholder
                    : PasswordInputMode.ManualInput;

        // Runs even during programmatic writes, so the button follows every password change.
        RefreshLoginButtonState(GetCurrentUserRecord());
    }

    private void OnPasswordBoxGotFocus(object? sender, FocusChangedEventArgs e)
    {
        // Selecting the placeholder on focus lets the first keystroke replace it, which switches
        // the mode to ManualInput.
        if (_passwordInputMode == PasswordInputMode.StoredCredentialPlaceholder &&
            !string.IsNullOrWhiteSpace(_passWordBox.Text))
        {
            _passWordBox.textBox.TxtMain.SelectAll();
        }
    }

    private void OnUserNameKeyDown(object? sender, KeyEventArgs e)
    {
        // Plain Tab moves between the two fields in both directions; Shift+Tab and other modified
        // keys keep default behaviour.
        if (e.Key != Key.Tab || e.KeyModifiers != KeyModifiers.None)
            return;

        e.Handled = true;
        _passWordBox.textBox.TxtMain.Focus(NavigationMethod.Tab, KeyModifiers.None);
    }

    private void OnPasswordKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Tab || e.KeyModifiers != KeyModifiers.None)
            return;

        e.Handled = true;
        _userNameBox.TextBox.TxtMain.Focus(NavigationMethod.Tab, KeyModifiers.None);
    }

    private void OnUserNameChanged(object? sender, EventArgs e)
    {
        var accountText = _userNameBox.Text;

        // A blank account clears the password and expiry state and disables login without touching
        // the checkboxes.
        if (string.IsNullOrWhiteSpace(accountText))
        {
            ApplyUserRecordState(null);
            _loginButton.LoginEnable = false;
            return;
        }

        var userRecord = UserRecordHistory.FindUserhistoryRecord(accountText);

        // Within 15 seconds of a web callback for the same account the filled password is kept and
        // only the button is refreshed. Example: callback at T, change at T+3s keeps it; at T+20s
        // the history state replaces it.
        if (string.Equals(accountText, _pendingWebLoginCredentialAccount, StringComparison.Ordinal) &&
            DateTime.UtcNow - _pendingWebLoginCredentialAppliedAt < TimeSpan.FromSeconds(15))
        {
            RefreshLoginButtonState(userRecord);
            return;
        }

        // Unknown accounts give a null record, which clears the password box.
        ApplyUserRecordState(userRecord);
    }

    private void OnUserRecordSelected(UserRecord userRecord)
    {
        ApplyUserRecordState(userRecord);
    }

    private void OnUserRecordDeleted(UserRecord userRecord)
    {
        DeleteVisibleUserRecord(userRecord);
    }

    /// <summary>
    /// Skipped while code sets the boxes. Unchecking also unchecks auto-login and drops the
    /// placeholder, since a saved credential may only be used while remembering is on. Checking on
    /// an empty box with a saved record restores the placeholder and returns, because
    /// ApplyUserRecordState refreshes the button itself.
    /// </summary>
    private void OnSavePasswordCheckedChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_isApplyingLoginOptionState)
            return;

        if (_savePasswordCheckbox.IsChecked != true)
        {
            _autoLoginCheckbox.IsChecked = false;

            if (_passwordInputMode == PasswordInputMode.StoredCredentialPlaceholder)
                ApplyPasswordBoxState(string.Empty, PasswordInputMode.Empty);
        }
        else
        {
            var userRecord = GetCurrentUserRecord();

            if (_passwordInputMode == PasswordInputMode.Empty &&
                HasSavedCredential(userRecord))
            {
                ApplyUserRecordState(userRecord);
                return;
            }
        }

        RefreshLoginButtonState(GetCurrentUserRecord());
    }

    private void OnAutoLoginCheckedChanged(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (_isApplyingLoginOptionState)
            return;

        // Auto-login needs a remembered password, so checking it also checks the save box, which
        // runs that box's handler.
        if (_autoLoginCheckbox.IsChecked == true)
            _savePasswordCheckbox.IsChecked = true;

        RefreshLoginButtonState(GetCurrentUserRecord());
    }

    /// <summary>
    /// Order matters here: the parent window is captured first for later dialogs, history is loaded
    /// before the drop-down gets its provider, and the auto-login value is read before
    /// ApplyUserRecordState uses it to set the auto-login box.
    /// </summary>
    private void OnLoaded(object? sender, EventArgs e)
    {
        _parentWindow = TopLevel.GetTopLevel(this) as Window;
        LoadUserRecordHistory();
        _userNameBox.SetHistoryProvider(GetDisplayUserRecords);
        _userNameBox.RefreshDropDownState();
        _autoLoginFlag = LoginManager.instance.GetAutoValue();

        var activeUser = UserRecordHistory.GetActiveUser();
        if (activeUser != null)
        {
            _userNameBox.Text = activeUser.InputedUserName;
            ApplyUserRecordState(activeUser, syncLoginOptionsFromHistory: true);
        }
        else
        {
            ApplyUserRecordState(null, syncLoginOptionsFromHistory: true);
        }

        // Posted at background priority so the SMS page opens after the login window has finished
        // loading.
        Dispatcher.UIThread.Post(
            TryOpenCommunitySmsLoginIfNeeded,
            DispatcherPriority.Background);
    }

    /// <summary>
    /// Detaches this widget from the window, clears its children and unhooks the form handlers; the
    /// global background-image handler stays until Dispose.
    /// </summary>
    private void OnUnloaded(object? sender, EventArgs e)
    {
        if (TopLevel.GetTopLevel(this) is Window window)
            window.Content = null;

        Children.Clear();
        UnsubscribeEvents();
        _otherLoginWaysGrid.Children.Clear();
        _smsLoginButton = null;
    }

    private void OnForgetPasswordPressed(object? sender, PointerPressedEventArgs e)
    {
        OpenLoginPage(HttpEndpoints.Resolve(UrlType.ForgetUrl), "找回密码", ForgetPasswordWindowWidth, ForgetPasswordWindowHeight);
    }

    private void OnFreeRegisterPressed(object? sender, PointerPressedEventArgs e)
    {
        OpenRegisterPage();
    }

    /// <summary>
    /// async void with a catch, because an exception escaping an async void handler would be
    /// rethrown on the UI context; failures show the generic guest error.
    /// </summary>
    private async void OnGuestLoginPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            await StartGuestLoginAsync();
        }
        catch (Exception ex)
        {
            LogLoginError(
                "GuestLogin",
                $"游客登录事件处理失败。exception={ex}");
            ShowErrorMsgWindow(GuestRegistrationGenericFailureCode, GuestRegistrationGenericFailureMessage);
        }
    }

    private void OnSmsLoginPressed(object? sender, PointerPressedEventArgs e)
    {
        OpenSmsLoginPage();
    }

    private void OnScanLoginPressed(object? sender, PointerPressedEventArgs e)
    {
        e.Handled = true;
        OpenScanLoginPage();
    }


    private void OnWeiboLoginPressed(object? sender, PointerPressedEventArgs e)
    {
        OpenLoginPage(
            HttpEndpoints.Resolve(UrlType.WeiboUrl),
            "微博登录",
            WeiboLoginWindowWidth,
            WeiboLoginWindowHeight,
            scenario: "WeiboLogin",
            surfaceStyle: GalvaRiaBrowserSurfaceStyle.Default);
    }

    private void OnWechatLoginPressed(object? sender, PointerPressedEventArgs e)
    {
        OpenLoginPage(
            HttpEndpoints.Resolve(UrlType.WeixinUrl),
            "微信登录",
            WechatLoginWindowWidth,
            WechatLoginWindowHeight,
            allowResize: false,
            scenario: "WechatLogin",
            surfaceStyle: GalvaRiaBrowserSurfaceStyle.Default);
    }

    private void OnQqLoginPressed(object? sender, PointerPressedEventArgs e)
    {
        // The QQ window height is the literal 432 instead of a named constant.
        OpenLoginPage(
            HttpEndpoints.Resolve(UrlType.QQUrl),
            "QQ登录",
            QqLoginWindowWidth,
            432,
            scenario: "QQLogin",
            surfaceStyle: GalvaRiaBrowserSurfaceStyle.Default);
    }

    #endregion

    #region Core Method
    /// <summary>
    /// 自动登录
    /// </summary>
    public void AutoLogin()
    {
        // Logs in only when history has an active user with a saved password and LoginManager's
        // auto value is on; any missing condition returns without changing the form.
        LoadUserRecordHistory();
        var userRecord = UserRecordHistory.GetActiveUser();
        if (userRecord == null)
            return;
        if (!HasSavedCredential(userRecord))
            return;
        var isAutoLogin = LoginManager.instance.GetAutoValue();
        if (!isAutoLogin)
            return;

        _autoLoginFlag = isAutoLogin;
        _userNameBox.Text = userRecord.InputedUserName;
        ApplyUserRecordState(userRecord, syncLoginOptionsFromHistory: true);
        // Forces the auto box on after ApplyUserRecordState synced it from history, then starts
        // the login immediately.
        SetAutoLoginCheckbox(true);
        OnClickLoginButton(triggerSource: "auto-login");
    }

    private void RequestQuotePacketCaptureIfEnabled(LoginPerfTrace? perfTrace)
    {
        if (!LogManager.AutoOpenQuotePacketCaptureOnLogin)
            return;

        LogLoginInfo("OnClickLoginButton", perfTrace, "已启用登录前打开行情抓包工具。");
        QuotePacketCaptureRequested?.Invoke();
    }

    /// <summary>
    /// Public async void entry point for every login start. The whole body is in try/catch so any
    /// exception becomes error -98 and the form returns to input mode.
    /// </summary>
    public async void OnClickLoginButton(
        bool isThirdLogin = false,
        bool isAccountPasswordLogin = true,
        string? triggerSource = null)
    {
        try
        {
            // A saved credential from an earlier OAuth or non-salt login is replayed as an OAuth
            // login. Example: a record saved after a ThirdWay login (IsSaltAuth false) with the
            // placeholder showing takes this path; a record saved after a Normal login does not.
            var reuseServerConfirmedCredential = !isThirdLogin &&
                                                 isAccountPasswordLogin &&
                                                 IsReusingStoredServerConfirmedCredential();
            var isOAuthLogin = isThirdLogin || reuseServerConfirmedCredential;
            
            // The record is flagged as third-party for the API only when the caller says so, or
            // when a reused record was itself an OAuth login.
            var isThirdLoginForApi = isThirdLogin ||
                                     (reuseServerConfirmedCredential && GetCurrentUserRecord()?.IsOAuthLogin == true);
            var userRecord = CreateUserRecord(LoginData.ModifyPasswordCue, LoginData.ExpireTimestamp, isThirdLoginForApi);
            if (userRecord == null)
            {
                return;
            }
            // Example: a web callback with isAccountPasswordLogin false and no reuse gives
            // ThirdWay; a plain button press with a typed password gives Normal.
            LoginType loginType = isOAuthLogin
                ? LoginType.ThirdWay
                : ResolveLoginType(isAccountPasswordLogin);
            // The record remembers whether this login used Normal auth;
            // IsReusingStoredServerConfirmedCredential reads it on later attempts.
            userRecord.IsSaltAuth = loginType == LoginType.Normal;
            var perfTrace = CreateLoginPerfTrace(userRecord, isOAuthLogin, isAccountPasswordLogin, triggerSource);
            LogLoginInfo("OnClickLoginButton", perfTrace, $"开始登录。loginType={loginType}, reuseServerConfirmed={reuseServerConfirmedCredential}");
            // Raised before DoLogin, so a capture tool opened by the subscriber is already running
            // when the connection starts.
            RequestQuotePacketCaptureIfEnabled(perfTrace);
            await DoLogin(userRecord, _loginCts.Token, isAccountPasswordLogin, loginType, perfTrace);
        }
        catch (Exception ex)
        {
            LogLoginError(
                "OnClickLoginButton",
                $"触发登录时发生未处理异常。exception={ex}");
            ShowErrorMsgWindow(-98, "登录初始化失败，请重试");
            LoginFailed();
        }
    }

    private static LoginType ResolveLoginType(bool isAccountPasswordLogin)
    {
        // Logins that are not account and password logins use ThirdWay; the rest use Normal.
        return !isAccountPasswordLogin ? LoginType.ThirdWay : LoginType.Normal;
    }

    private bool IsReusingStoredServerConfirmedCredential()
    {
        var userRecord = GetCurrentUserRecord();

        // Requires that the stored credential can be used now and that the record was saved from
        // an OAuth login or a login that was not salt-authenticated.
        return CanLoginWithStoredCredential(userRecord) &&
               userRecord != null &&
               (userRecord.IsOAuthLogin || !userRecord.IsSaltAuth);
    }

    /// <summary>
    /// Drives one attempt: switch to loading, resolve the password, authenticate, handle risk
    /// verification, sync auto-login, persist, check cancellation, start the quote connection, then
    /// await the LoginSuccess callback. Each failure path shows an error and restores the form,
    /// except a cancelled risk dialog, which restores it without a message.
    /// </summary>
    private async Task DoLogin(
        UserRecord userRecord,
        CancellationToken globalToken,
        bool isPasswordConvert = true,
        LoginType loginType = LoginType.Normal,
        LoginPerfTrace? perfTrace = null)
    {
        APMImport.APMInit("", userRecord.InputedUserName, "");
        APMQuoteLogin.MarkLoginStep(
            QuoteLoginStep.DoLogin
            , "", "", "");
        BeforeLogin(perfTrace);

        try
        {
            // isPasswordConvert only applies to typed passwords; a stored credential is used as
            // saved. A missing stored credential also clears the saved-password state before the
            // error is shown.
            if (!TryResolveActualPassword(
                    userRecord,
                    isPasswordConvert,
                    out var actualPassword,
                    out var resolveErrorMessage,
                    out var missingStoredCredential))
            {
                LogLoginError("DoLogin", perfTrace, $"无法解析登录凭据。missingStoredCredential={missingStoredCredential}, message={resolveErrorMessage}");
                if (missingStoredCredential)
                    ClearUnavailableStoredCredential(userRecord);

                ShowErrorMsgWindow(-3, resolveErrorMessage);
                LoginFailed();
                return;
            }

            // Stored on the public properties before authentication, so later failure reports can
            // use UserName.
            Password = actualPassword;
            UserName = userRecord.InputedUserName;
            perfTrace?.UpdateUserName(UserName);
            LogLoginInfo("DoLogin", perfTrace, $"进入登录流程。loginType={loginType}");

            if (_authCenter == null)
            {
                LogLoginError("DoLogin", perfTrace, "认证服务未注册,_authCenter 为 null");
                ShowErrorMsgWindow(-1, "认证服务初始化失败，请重启应用");
                LoginFailed();
                return;
            }

            var authStopwatch = Stopwatch.StartNew();
            LogLoginInfo("DoLogin", perfTrace, $"开始认证。loginType={loginType}");
            Tuple<int, string> res = await _authCenter.AuthAsync(UserName, Password, loginType);
            LogLoginInfo("DoLogin", perfTrace, $"认证完成。authMs={authStopwatch.ElapsedMilliseconds}, code={res.Item1}");
            var riskVerificationStopwatch = Stopwatch.StartNew();
            // Replaces the authentication result with the outcome of risk verification when one is
            // pending, so the code check below sees the final result.
            var riskVerificationResult = await HandleRiskVerification(res, perfTrace);
            var shouldContinue = riskVerificationResult.Item1;
            res = riskVerificationResult.Item2;
            LogLoginInfo(
                "DoLogin",
                perfTrace,
                $"风控处理完成。riskVerificationMs={riskVerificationStopwatch.ElapsedMilliseconds}, shouldContinue={shouldContinue}, code={res.Item1}");

            // A false flag means the user closed the risk dialog; HandleRiskVerification has
            // already restored the form.
            if (!shouldContinue)
            {
                LogLoginInfo("DoLogin", perfTrace, "风险校验未通过或被中断。");
                return;
            }

            APMQuoteLogin.MarkLoginStep(
                QuoteLoginStep.AuthEnd
                , "", "", "");
            // Any non-zero code, including the risk verification code, ends the attempt and
            // re-enables the login button.
            if (res.Item1 != 0)
            {
                LogLoginError("DoLogin", perfTrace, $"认证失败。code={res.Item1}, message={res.Item2}");
                ShowErrorMsgWindow(res.Item1, res.Item2);
                _loginButton.LoginEnable = true;
                LoginFailed();
                Cursor = Cursor.Default;
                APMQuoteLogin.QuoteLoginFailed(
                    UserName
                    , "authentication"
                    , res.Item1.ToString()
                    , res.Item2
                    ,
                    "");
                return;
            }

            APMImport.APMInit(_authCenter.UserId, _authCenter.UserName, _authCenter.Account);
            LogLoginInfo("DoLogin", perfTrace, "认证成功。");
            var isCheckedAutoLogin = _autoLoginCheckbox.IsChecked == true;
            // Guest logins never change the global auto-login value; for other accounts the value
            // is only written when the checkbox differs from the cached flag.
            if (!userRecord.IsGuest() && _autoLoginFlag != isCheckedAutoLogin)
            {
                if (isCheckedAutoLogin)
                {
                    LoginManager.instance.SetAutoValue(true);
                    _autoLoginFlag = true;
                }
                else
                {
                    LoginManager.instance.SetAutoValue(false);
                    _autoLoginFlag = false;
                }
            }

            var saveUserRecordStopwatch = Stopwatch.StartNew();
            // Persists the record and saved credential before the cancellation check; its false
            // result is ignored, since a failed save rolls itself back.
            SaveUserRecord(userRecord, actualPassword);
            LogLoginInfo(
                "DoLogin",
                perfTrace,
                $"登录信息持久化完成。saveUserRecordMs={saveUserRecordStopwatch.ElapsedMilliseconds}");
            // A cancelled token stops the attempt after persistence without restoring the form.
            if (globalToken.IsCancellationRequested)
            {
                LogLoginInfo("DoLogin", perfTrace, "登录流程已取消。");
                APMQuoteLogin.QuoteLoginFailed(
                    _authCenter.UserName
                    , "IsCancellationRequested"
                    , ""
                    , "global_token.IsCancellationRequested"
                    ,
                    "");
                return;
            }

            _loginStatusLabel.Text = "认证成功,正在连接服务器...";
            APMQuoteLogin.MarkLoginStep(
                QuoteLoginStep.ServerConnected
                , "", "", "");
            LogLoginInfo("DoLogin", perfTrace, "开始连接行情服务。");

            if (_quoteCoreCenter == null)
            {
                LogLoginError("DoLogin", perfTrace, "行情服务未注册,_quoteCoreCenter 为 null");
                ShowErrorMsgWindow(-2, "行情服务初始化失败，请检查安装完整性");
                LoginFailed();
                APMQuoteLogin.QuoteLoginFailed(
                    UserName
                    , "QuoteCoreNull"
                    , "-2"
                    , "IQuoteDataCore service is null"
                    ,
                    "");
                return;
            }

            var quoteConnectStopwatch = Stopwatch.StartNew();
            // The connection runs on the thread pool; its task is handed to both the result
            // handler and the LoginSuccess subscriber.
            var quoteConnectTask = Task.Run(() => _quoteCoreCenter.ConnectAsync());
            LogLoginInfo("DoLogin", perfTrace, "已提交行情连接任务，开始等待登录成功回调。");
            // Registers the continuation without awaiting it, so the connection outcome is handled
            // while the LoginSuccess callback runs.
            HandleQuoteConnectResult(
                quoteConnectTask,
                globalToken,
                perfTrace,
                quoteConnectStopwatch);

            await InvokeLoginSuccess(quoteConnectTask, perfTrace);
        }
        catch (Exception ex)
        {
            LogLoginError(
                "DoLogin",
                perfTrace,
                $"登录过程发生未处理异常。exception={ex}");
            ShowErrorMsgWindow(-99, "登录过程发生异常，请重试");
            LoginFailed();
            APMQuoteLogin.QuoteLoginFailed(
                UserName
                , "UnhandledException"
                , "-99"
                , ex.Message
                ,
                "");
        }
    }

    /// <summary>
    /// Saves or deletes the stored credential according to the record, handles guest cleanup, marks
    /// the record active and writes the history file. A snapshot taken first lets a failed file
    /// write restore both the credential store and the history; returns false in that case.
    /// </summary>
    private bool SaveUserRecord(UserRecord userRecord, string actualPassword)
    {
        var snapshot = CaptureLoginPersistenceSnapshot(userRecord.InputedUserName);

        if (!userRecord.IsPasswordSaved)
        {
            DeleteStoredCredential(userRecord.InputedUserName);
        }
        else
        {
            // If the credential store refuses the value, the record drops to not remembering, both
            // boxes are unchecked and global auto-login is turned off, so no later auto-login can
            // rely on a missing credential.
            if (!TrySaveStoredCredential(userRecord.InputedUserName, actualPassword))
            {
                LogLoginError("SaveUserRecord", $"系统凭据保存失败，已回退为不记住密码。user={userRecord.InputedUserName}");
                userRecord.IsPasswordSaved = false;
                DeleteStoredCredential(userRecord.InputedUserName);
                _savePasswordCheckbox.IsChecked = false;
                SetAutoLoginCheckbox(false);
                if (_autoLoginFlag)
                {
                    LoginManager.instance.SetAutoValue(false);
                    _autoLoginFlag = false;
                }
            }
        }

        // A successful guest save removes the stored credentials of every other guest record
        // before DeleteGuestUser runs on the history.
        if (userRecord.IsGuest())
        {
            var staleGuestRecords = UserRecordHistory.Where(
                    record => record != null &&
                              record.IsGuest() &&
                              !string.Equals(record.InputedUserName, userRecord.InputedUserName, StringComparison.Ordinal))
                .ToList();
            foreach (var guestRecord in staleGuestRecords)
            {
                if (guestRecord.IsPasswordSaved)
                    DeleteStoredCredential(guestRecord.InputedUserName);
            }

            UserRecordHistory.DeleteGuestUser();
        }

        // SetActiveUser runs before Save, so the file is written with this account active.
        UserRecordHistory.SetActiveUser(userRecord);
        if (!UserRecordHistory.Save(UserHistoryPath))
        {
            LogLoginError("SaveUserRecord", $"历史记录保存失败，已回滚凭据与元数据。path={UserHistoryPath}, user={userRecord.InputedUserName}");
            RestoreLoginPersistenceSnapshot(snapshot);
            return false;
        }

        _userNameBox.RefreshDropDownState();
        return true;
    }

    private void HandleQuoteConnectResult(
        Task<bool> quoteConnectTask,
        CancellationToken globalToken,
        LoginPerfTrace? perfTrace,
        Stopwatch quoteConnectStopwatch)
    {
        // The continuation is marshalled onto the UI thread with Invoke, since HandleHqRequest
        // changes controls. A faulted task is treated as a failed connection; otherwise its bool
        // result decides.
        quoteConnectTask.ContinueWith(
            t => Dispatcher.UIThread.Invoke(() =>
            {
                if (t.IsFaulted)
                {
                    LogLoginError(
                        "HandleQuoteConnectResult",
                        perfTrace,
                        $"行情服务连接任务异常。quoteConnectMs={quoteConnectStopwatch.ElapsedMilliseconds}, exception={t.Exception}");
                    HandleHqRequest(false, globalToken, perfTrace);
                    return;
                }

                if (t.Result)
                    LogLoginInfo(
                        "HandleQuoteConnectResult",
                        perfTrace,
                        $"行情服务连接成功。quoteConnectMs={quoteConnectStopwatch.ElapsedMilliseconds}");
                else
                    LogLoginError(
                        "HandleQuoteConnectResult",
                        perfTrace,
                        $"行情服务连接返回失败。quoteConnectMs={quoteConnectStopwatch.ElapsedMilliseconds}");

                HandleHqRequest(t.Result, globalToken, perfTrace);
            }),
            TaskContinuationOptions.RunContinuationsAsynchronously);
    }

    /// <summary>
    /// Fails the login when no subscriber is attached or the subscriber returns null. Otherwise it
    /// awaits the subscriber's Task, then reports success or failure from the quote task's state at
    /// that moment.
    /// </summary>
    private async Task InvokeLoginSuccess(Task<bool> quoteConnectTask, LoginPerfTrace? perfTrace)
    {
        if (LoginSuccess == null)
        {
            LogLoginError("InvokeLoginSuccess", perfTrace, "登录成功事件无订阅者。");
            LoginFailed();
            return;
        }

        var loginSuccessStopwatch = Stopwatch.StartNew();
        LogLoginInfo("InvokeLoginSuccess", perfTrace, "开始执行登录成功回调。");
        var loginSuccessTask = LoginSuccess(_loginCts.Token, quoteConnectTask, perfTrace);
        if (loginSuccessTask == null)
        {
            LogLoginError("InvokeLoginSuccess", perfTrace, "登录成功事件返回了 null Task。");
            LoginFailed();
            return;
        }

        await loginSuccessTask;
        LogLoginInfo(
            "InvokeLoginSuccess",
            perfTrace,
            $"登录成功回调执行完成。callbackMs={loginSuccessStopwatch.ElapsedMilliseconds}");

        // A quote task that is still running, faulted or returned false when the callback ends is
        // reported as a quote connect failure.
        var isQuoteConnected = quoteConnectTask.IsCompletedSuccessfully && quoteConnectTask.Result;
        if (isQuoteConnected)
        {
            LogLoginInfo("InvokeLoginSuccess", perfTrace, "登录流程完成。");
            APMQuoteLogin.QuoteLoginSuccess(
                _authCenter.UserId
                , _authCenter.UserName
                , _authCenter.Account
                );
        }
        else
        {
            LogLoginError("InvokeLoginSuccess", perfTrace, "登录成功回调结束,但行情服务未连接成功。");
            APMQuoteLogin.QuoteLoginFailed(
                UserName
                , "QuoteConnectFailed"
                , "-3"
                , "quote connect task failed after LoginSuccess"
                ,
                "");
        }
    }

    /// <summary>
    /// 构建用户历史记录
    /// </summary>
    private UserRecord? CreateUserRecord(bool isPasswdUnchanged, string expireTimestamp, bool isThirdLogin = false)
    {
        // For a login that is not new, the expiry is blanked unless LoginData considers the stored
        // expiry a saved password, so the new record does not carry it.
        if (!LoginData.IsNewLogin)
        {
            if (!LoginData.IsSavedPassword(LoginData.ExpireTimestamp))
            {
                expireTimestamp = "";
            }
        }

        // The record takes the account text and the save checkbox as they are now; isSaltAuth
        // starts false and OnClickLoginButton sets it afterwards.
        var userRecord = new UserRecord(
            _userNameBox.Text,
            _savePasswordCheckbox.IsChecked == true,
            isThirdLogin,
            isPasswdUnchanged,
            expireTimestamp,
            isSaltAuth: false
        );
        return userRecord;
    }

    private async Task StartGuestLoginAsync()
    {
        // Guest login needs the auth service both to register and to log in, so a missing service
        // stops here with error -1.
        if (_authCenter == null)
        {
            LogLoginError("GuestLogin", "认证服务未注册，无法申请游客账号。");
            ShowErrorMsgWindow(-1, "认证服务初始化失败，请重启应用");
            return;
        }

        try
        {
            // A cached guest is replayed by filling the form with its stored password and calling
            // DoLogin with Guest type and no password conversion. Because the save box is
            // unchecked, the password comes from the box in ManualInput mode.
            if (TryGetCachedGuestUser(out var cachedGuestRecord, out var cachedActualPassword))
            {
                LogLoginInfo("GuestLogin", $"命中本地游客缓存，准备复用。user={cachedGuestRecord.InputedUserName}");
                ApplyGuestLoginCredential(cachedGuestRecord.InputedUserName, cachedActualPassword);

                var cachedPerfTrace = CreateLoginPerfTrace(cachedGuestRecord, false, false, "guest-login-cache");
                LogLoginInfo("GuestLogin", cachedPerfTrace, "命中本地游客缓存，准备进入游客登录。");
                await DoLogin(
                    cachedGuestRecord,
                    _loginCts.Token,
                    false,
                    LoginType.Guest,
                    cachedPerfTrace);
                return;
            }

            LogLoginInfo("GuestLogin", "未命中本地游客缓存，开始申请游客账号。");
            // Only reached when no usable cached guest exists, so a new account is requested only
            // when none can be reused.
            var registrationResult = await _authCenter.RegisterNewGuestUserAsync();
            if (!registrationResult.IsSuccess)
            {
                ShowGuestRegistrationFailureWindow(registrationResult);
                return;
            }

            // The issued account is saved with isPasswordSaved true before DoLogin, so it stays
            // cached even if this login then fails.
            ApplyGuestLoginCredential(registrationResult.Account, registrationResult.Password);
            var userRecord = new UserRecord(
                registrationResult.Account,
                isPasswordSaved: true,
                isOauthLogin: false,
                need_prompt_change_password: true,
                exprireTimestamp: string.Empty,
                isSaltAuth: true);


            // A failed cache write does not stop the login; the account was already issued.
            if (!SaveUserRecord(userRecord, registrationResult.Password))
            {
                LogLoginError(
                    "GuestLogin",
                    "游客账号已签发，但本地缓存失败；继续本次登录，后续重试可能再次触发设备注册限制。");
            }

            var perfTrace = CreateLoginPerfTrace(userRecord, false, false, "guest-login-register");
            LogLoginInfo("GuestLogin", perfTrace, "游客账号申请成功，准备进入原生登录。");
            await DoLogin(
                userRecord,
                _loginCts.Token,
                false,
                LoginType.Guest,
                perfTrace);
        }
        catch (Exception ex)
        {
            LogLoginError(
                "GuestLogin",
                $"游客登录初始化失败。exception={ex}");
            ShowErrorMsgWindow(GuestRegistrationGenericFailureCode, GuestRegistrationGenericFailureMessage);
        }
    }

    private void ShowGuestRegistrationFailureWindow(GuestRegistrationResult registrationResult)
    {
        // Code 0 on failure is replaced with the generic guest code. The repeated-request code
        // always shows the fixed message; other codes show the server text when present, else the
        // generic one.
        var errorCode = registrationResult.ErrorCode != 0
            ? registrationResult.ErrorCode
            : GuestRegistrationGenericFailureCode;
        var errorMessage = registrationResult.ErrorMessage?.Trim() ?? string.Empty;

        if (errorCode == GuestRegistrationRepeatedRequestCode)
        {
            LogLoginError("GuestLogin", $"游客账号重复注册受限。code={errorCode}, message={errorMessage}");
            ShowErrorMsgWindow(errorCode, GuestRegistrationRepeatedRequestMessage);
            return;
        }

        var displayMessage = !string.IsNullOrWhiteSpace(errorMessage)
            ? errorMessage
            : GuestRegistrationGenericFailureMessage;
        LogLoginError("GuestLogin", $"游客账号申请失败。code={errorCode}, message={displayMessage}");
        ShowErrorMsgWindow(errorCode, displayMessage);
    }

    /// <summary>
    /// 登录之前的准备工作
    /// </summary>
    private void BeforeLogin(LoginPerfTrace? perfTrace = null)
    {
        // Hides the input, error row, other-login row and register link, shows the loading view
        // and animation, and sets the busy cursor; LoginFailed reverses each change.
        _loginButton.SwitchToLoading();
        _errorDock.IsVisible = false;
        _otherLoginWaysGrid.IsVisible = false;
        _toolDock.IsVisible = false;
        _dockLoadingArea.IsVisible = true;
        _dockInputArea.IsVisible = false;
        _loginLoadingAnimation.Start();

        Cursor = new(StandardCursorType.AppStarting);
    }

    /// <summary>
    /// 认证行情服务器失败
    /// </summary>
    private void LoginFailed()
    {
        // Besides undoing BeforeLogin it shows the error row, so the title area keeps a visible
        // failure notice after any failed attempt.
        _loginButton.SwitchToNormal();
        _errorDock.IsVisible = true;
        _otherLoginWaysGrid.IsVisible = true;
        _toolDock.IsVisible = true;
        _dockLoadingArea.IsVisible = false;
        _dockInputArea.IsVisible = true;
        _loginLoadingAnimation.Stop();

        Cursor = new(StandardCursorType.Arrow);
    }

    /// <summary>
    /// 处理和行情服务器处理完成
    /// </summary>
    private void HandleHqRequest(
        bool isOk,
        CancellationToken globalToken,
        LoginPerfTrace? perfTrace = null)
    {
        // On failure it shows error -200, restores the form and reports the failure. On success
        // the button is disabled and the status text changes, leaving the form in loading mode.
        if (!isOk)
        {
            LogLoginError("HandleHqRequest", perfTrace, "行情连接失败，准备恢复登录界面。");
            ShowErrorMsgWindow(-200, "行情服务连接失败");
            _loginButton.LoginEnable = true;
            LoginFailed();
            Cursor = new(StandardCursorType.Arrow);
            APMQuoteLogin.QuoteLoginFailed(
                UserName
                , "ServerConnectFailed"
                , "-100"
                , "server connect failed"
                , "");
            return;
        }

        _loginButton.IsEnabled = false;
        _loginStatusLabel.Text = "连接成功,正在加载中...";
        LogLoginInfo("HandleHqRequest", perfTrace, "行情连接成功，登录框进入页面加载阶段。");

        // 扣分登录
        var reduceLevel = RightDownManager.Instance.LastReduceLevel ?? RightDownManager.Instance.GetReduceLevel(UserName);
        // The stored level is only deleted when its account matches the current user, compared
        // without case.
        if (reduceLevel != null && string.Equals(reduceLevel.Account, UserName, StringComparison.OrdinalIgnoreCase))
        {
            RightDownManager.Instance.DeleteReduceLevel(UserName);
            RightDownManager.Instance.LastReduceLevel = null;
        }
    }

    /// <summary>
    /// 处理客户端行情认证和主服务器认证成功后的风险处理
    /// </summary>
    private async Task<(bool ShouldContinue, Tuple<int, string> Result)> HandleRiskVerification(
        Tuple<int, string> authResult,
        LoginPerfTrace? perfTrace = null)
    {
        // No auth service or no pending verification passes the authentication result through
        // unchanged.
        if (_authCenter == null)
        {
            return (true, authResult);
        }

        if (!_authCenter.HasPendingRiskVerification)
        {
            return (true, authResult);
        }

        // Setup failures return true with the risk code, so DoLogin shows the error through its
        // normal non-zero path.
        if (!_authCenter.TryGetRiskVerificationUrl(out var riskVerificationUrl))
        {
            LogLoginError("HandleRiskVerification", perfTrace, "风控页地址生成失败。");
            return (true, new Tuple<int, string>(RiskVerificationCode, "手机认证初始化失败，请重试"));
        }

        var parentWindow = _parentWindow ?? TopLevel.GetTopLevel(this) as Window;
        if (parentWindow == null)
        {
            LogLoginError("HandleRiskVerification", perfTrace, "无法获取手机认证对话框宿主窗口。");
            return (true, new Tuple<int, string>(RiskVerificationCode, "手机认证窗口初始化失败，请重试"));
        }

        var riskVerificationWindow = new LoginRiskVerificationDialog(riskVerificationUrl);

        LogLoginInfo("HandleRiskVerification", perfTrace, "开始等待手机认证页面结果。");
        // Awaits a modal dialog; anything but an explicit true counts as cancel and restores the
        // form.
        var riskResult = await riskVerificationWindow.ShowDialog<bool?>(parentWindow);
        if (riskResult != true)
        {
            _loginButton.LoginEnable = true;
            LoginFailed();
            LogLoginInfo("HandleRiskVerification", perfTrace, "用户取消或关闭了手机认证。");
            return (false, authResult);
        }

        var retryResult = await _authCenter.CompleteRiskVerificationAsync();
        // The server still reporting the risk code after the dialog closed is turned into a
        // message telling the user to finish verification first.
        if (retryResult.Item1 == RiskVerificationCode)
        {
            LogLoginError("HandleRiskVerification", perfTrace, "手机认证页面已关闭，但服务端仍返回待认证状态。");
            return (true, new Tuple<int, string>(RiskVerificationCode, "请先在手机认证页面完成验证，再点击继续登录"));
        }

        LogLoginInfo(
            "HandleRiskVerification",
            perfTrace,
            $"手机认证流程结束。code={retryResult.Item1}");
        return (true, retryResult);
    }

    /// <summary>
    /// Every log line is prefixed with "LoginBoxWidget." and the stage; the overloads taking a perf
    /// trace let it format the message, or use it unchanged when the trace is null.
    /// </summary>
    private void LogLoginInfo(string stage, string message)
    {
        LogHelper.Quote.LogInfo($"LoginBoxWidget.{stage}: {message}");
    }

    private void LogLoginInfo(string stage, LoginPerfTrace? perfTrace, string message)
    {
        LogLoginInfo(stage, perfTrace?.FormatMessage(message) ?? message);
    }

    private void LogLoginError(string stage, string message)
    {
        LogHelper.Quote.LogError($"LoginBoxWidget.{stage}: {message}");
    }

    private void LogLoginError(string stage, LoginPerfTrace? perfTrace, string message)
    {
        LogLoginError(stage, perfTrace?.FormatMessage(message) ?? message);
    }

    /// <summary>
    /// 使用固定模态弹窗打开网页。它是顶层 Window，不继承当前登录窗口。
    /// </summary>
    private void OpenLoginPage(
        string url,
        string title,
        double windowWidth = 0,
        double windowHeight = 0,
        bool showTitleBar = true,
        bool allowResize = true,
        string? scenario = null,
        GalvaRiaBrowserSurfaceStyle surfaceStyle = GalvaRiaBrowserSurfaceStyle.Default)
    {
        // A size is only passed when both sides are positive; e.g. 800 by 0 sends 0 for both,
        // leaving the browser service to choose.
        var hasCustomSize = windowWidth > 0 && windowHeight > 0;
        GalvaRiaBrowserService.Open(_parentWindow, new GalvaRiaBrowserOptions(
            Url: url,
            Title: title,
            Source: "LoginBox",
            Scenario: string.IsNullOrWhiteSpace(scenario) ? title : scenario,

            WindowWidth: hasCustomSize ? windowWidth : 0,
            WindowHeight: hasCustomSize ? windowHeight : 0,
            ShowTitleBar: showTitleBar,
            AllowResize: allowResize,
            BridgeCallbacks: new GalvaRiaBrowserBridgeCallbacks(OnBrowserBridgeEvent),
            SurfaceStyle: surfaceStyle));
    }

    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        if (bridgeEvent == null)
        {
            LogLoginError("BrowserBridgeEvent", "收到空的 bridge 事件。");
            return;
        }

        // Only the "Login.Callback" event with a payload of the web login callback type is acted
        // on; other events are logged and ignored.
        if (!string.Equals(bridgeEvent.EventName, "Login.Callback", StringComparison.Ordinal))
        {
            LogLoginInfo("BrowserBridgeEvent", $"忽略非登录 bridge 事件。event={bridgeEvent.EventName}");
            return;
        }

        if (bridgeEvent.Payload is not GalvaRiaWebLoginCallback callback)
        {
            LogLoginError(
                "BrowserBridgeEvent",
                $"登录 bridge 事件载荷类型不匹配。event={bridgeEvent.EventName}, payloadType={bridgeEvent.Payload?.GetType().FullName ?? "null"}");
            return;
        }

        OnWebLoginCallback(callback);
    }

    private void OnWebLoginCallback(GalvaRiaWebLoginCallback callback)
    {
        if (callback == null)
        {
            LogLoginError("WebLoginCallback", "收到空的网页登录回调。");
            return;
        }

        LogLoginInfo(
            "WebLoginCallback",
            $"收到网页登录回调。type={callback.Type}, accountSet={!string.IsNullOrWhiteSpace(callback.Account)}, passwordSet={!string.IsNullOrWhiteSpace(callback.Password)}, expire={callback.ExpireTimestamp}, modifyPasswordCue={callback.ModifyPasswordCue}");

        // The credential cases only fill the form; the three *_and_login cases log in at once with
        // whatever the form holds, as a non-password login whose text is not converted.
        switch (callback.Type)
        {
            case "register_account_ready":
                ApplyRegisterAccount(callback);
                break;

            case "new_login_success":
                ApplyWebLoginCredential(callback, applySavePasswordFromServerExpire: true);
                break;
            case "free_reg_success":
                ApplyWebLoginCredential(callback, applySavePasswordFromServerExpire: false);
                break;

            case "login_uesr_reg_success_and_login":
                // 普通账号自动登录
                LoginData.IsNewLogin = true;
                OnClickLoginButton(isAccountPasswordLogin: false, triggerSource: "web-register-login");
                break;

            case "third_login_uesr_reg_success_and_login":
                // 第三方账号自动登录
                OnClickLoginButton(isThirdLogin: true, isAccountPasswordLogin: false, triggerSource: "web-third-login");
                break;

            case "free_reg_success_and_login":
                // 免费注册后直接登录
                OnClickLoginButton(isAccountPasswordLogin: false, triggerSource: "web-free-register-login");
                break;

            default:
                LogLoginError("WebLoginCallback", $"未识别的网页登录回调类型。type={callback.Type}");
                break;
        }
    }

    private void ApplyRegisterAccount(GalvaRiaWebLoginCallback callback)
    {
        // Fills only the account and clears the password and both boxes; the pending-web account
        // is cleared first, so the name change reloads history state.
        if (string.IsNullOrWhiteSpace(callback.Account))
        {
            LogLoginError("ApplyRegisterAccount", "注册页回调缺少账号信息。");
            return;
        }

        LoginData.ExpireTimestamp = string.Empty;
        LoginData.ModifyPasswordCue = true;
        _pendingWebLoginCredentialAccount = string.Empty;
        _pendingWebLoginCredentialAppliedAt = DateTime.MinValue;
        _userNameBox.Text = callback.Account;

        ApplyPasswordBoxState(string.Empty, PasswordInputMode.Empty);
        _savePasswordCheckbox.IsChecked = false;
        SetAutoLoginCheckbox(false);

        LogLoginInfo("ApplyRegisterAccount", $"已回填注册账号，等待用户手动输入密码。user={callback.Account}");
    }

    /// <summary>
    /// Puts the guest password into the box as typed input with remembering off; DoLogin then reads
    /// it from the box and SaveUserRecord stores it because the guest record itself is marked as
    /// saved.
    /// </summary>
    private void ApplyGuestLoginCredential(string account, string password)
    {
        LoginData.ExpireTimestamp = string.Empty;
        LoginData.ModifyPasswordCue = true;
        _pendingWebLoginCredentialAccount = string.Empty;
        _pendingWebLoginCredentialAppliedAt = DateTime.MinValue;
        _userNameBox.Text = account;

        ApplyPasswordBoxState(password, PasswordInputMode.ManualInput);
        _savePasswordCheckbox.IsChecked = false;
        SetAutoLoginCheckbox(false);

        LogLoginInfo("ApplyGuestLoginCredential", $"已回填游客登录凭据。user={account}");
    }

    private void ApplyWebLoginCredential(GalvaRiaWebLoginCallback callback, bool applySavePasswordFromServerExpire)
    {
        // Both account and password are required; otherwise nothing in the form changes.
        if (string.IsNullOrWhiteSpace(callback.Account) || string.IsNullOrWhiteSpace(callback.Password))
        {
            LogLoginError(
                "ApplyWebLoginCredential",
                $"网页登录回调缺少账号或密码。type={callback.Type}, accountSet={!string.IsNullOrWhiteSpace(callback.Account)}, passwordSet={!string.IsNullOrWhiteSpace(callback.Password)}");
            return;
        }

        LoginData.ExpireTimestamp = callback.ExpireTimestamp;
        LoginData.ModifyPasswordCue = callback.ModifyPasswordCue;
        // The pending account and time are set before the account text, so the resulting name
        // change keeps the password filled on the next line.
        _pendingWebLoginCredentialAccount = callback.Account;
        _pendingWebLoginCredentialAppliedAt = DateTime.UtcNow;
        _userNameBox.Text = callback.Account;
        ApplyPasswordBoxState(callback.Password, PasswordInputMode.ManualInput);

        // Only new_login_success derives the save box from the server expiry; free registration
        // leaves the box as the user set it.
        if (applySavePasswordFromServerExpire)
            _savePasswordCheckbox.IsChecked = LoginData.IsSavedPassword(LoginData.ExpireTimestamp);

        LogLoginInfo(
            nameof(ApplyWebLoginCredential),
            $"已应用网页登录凭据。type={callback.Type}, user={callback.Account}, applyServerExpire={applySavePasswordFromServerExpire}, savePassword={_savePasswordCheckbox.IsChecked == true}");
    }

    /// <summary>
    /// 短信登录：由短信验证页在收到账号密码后回调并自动登录。
    /// </summary>
    private void OpenSmsLoginPage()
    {
        OpenLoginPage(
            HttpEndpoints.Resolve(UrlType.SmsloginUrl),
            "短信登录",
            SmsLoginWindowWidth,
            SmsLoginWindowHeight,
            showTitleBar: false,
            allowResize: false,
            scenario: "SmsLogin",
            surfaceStyle: GalvaRiaBrowserSurfaceStyle.Default);
    }

    private void OpenScanLoginPage()
    {
        // The scan window reuses the SMS window size constants.
        OpenLoginPage(HttpEndpoints.Resolve(UrlType.ScanUrl), "扫码登录", SmsLoginWindowWidth, SmsLoginWindowHeight, showTitleBar: false, allowResize: false, scenario: ScanLoginScenario);
    }

    /// <summary>
    /// 免费注册：桌面端使用登录注册表转发 API，提交成功后回调到当前登录界面并走账号密码登录。
    /// </summary>
    private void OpenRegisterPage()
    {
        OpenLoginPage(
            BuildRegisterPageUrl(),
            "注册账号",
            RegisterWindowWidth,
            RegisterWindowHeight,
            showTitleBar: true,
            allowResize: false,
            scenario: RegisterLoginScenario,
            surfaceStyle: GalvaRiaBrowserSurfaceStyle.Default);
    }

    private string BuildRegisterPageUrl()
    {
        return GalvaRiaRegisterPageUrlHelper.BuildLoginRegisterUrl();
    }

    /// <summary>
    /// A marker file requests the SMS page on load. It is deleted before the page opens, and a
    /// failed delete skips opening, so one marker opens the page at most once.
    /// </summary>
    private void TryOpenCommunitySmsLoginIfNeeded()
    {
        var markerPath = GalvaRiaCommunityManager.ReLoginSmsMarkerPath;
        if (!File.Exists(markerPath))
            return;

        try
        {
            File.Delete(markerPath);
            LogLoginInfo("CommunitySmsLogin", $"检测到短信重登标记，准备打开短信登录页。path={markerPath}");
        }
        catch (Exception ex)
        {
            LogLoginError("CommunitySmsLogin", $"删除短信重登标记失败。path={markerPath}, exception={ex}");
            return;
        }

        OpenSmsLoginPage();
    }

    private void ShowErrorMsgWindow(int code, string message)
    {
        // NaN width and height with SizeToContent let the window size itself to the message,
        // bounded below by 260 by 100.
        LoginMessageWindow messageWindow = new(message, "DrawingGroup.Login.Error.Big", "")
        {
            Title = "提示",
            Width = double.NaN,
            Height = double.NaN,
            MinWidth = 260,
            MinHeight = 100,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            ShowMaximizeButton = false
        };
        messageWindow.SetWindowBackgroundKey("Brush.SurfaceTertiary");
        messageWindow.SetForegroundKey("Brush.TextPrimary");
        messageWindow.Padding = new(0);
        messageWindow.SetBorderBrushKey("Brush.Border12");

        // 错误日志
        var resultLogTip = new FxTextBlock()
        {
            Text = $"错误码: 0x{code:X8}",
            Margin = new(0, 2, 0, 0)
        };

        resultLogTip.SetFontSizeKey("FontSize.Small");
        // The code is shown as eight hex digits, so negative codes appear in two's complement:
        // -200 shows as 0xFFFFFF38 and -3 as 0xFFFFFFFD.
        messageWindow.text_dock_panel.Children.Add(resultLogTip);

        FxDockPanel linkDock = new()
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new(0, 12, 0, 0),
        };
        FxTextBlock solutionLink = new()
        {
            Text = "查看解决方法"
        };
        solutionLink.PointerPressed += (_, _) =>
        {
            GalvaRiaBrowserService.Open(_parentWindow, new GalvaRiaBrowserOptions(
                HttpEndpoints.Resolve(UrlType.Main2Url),
                "解决方法",
                "LoginBox",
                "Help"));
        };
        solutionLink.Hover();
        solutionLink.SetForegroundKey("Brush.Link");
        FxTextBlock contactLink = new()
        {
            Text = "联系我们",
        };
        contactLink.PointerPressed += (_, _) =>
        {
            GalvaRiaBrowserService.Open(_parentWindow, new GalvaRiaBrowserOptions(
                HttpEndpoints.Resolve(UrlType.Main1Url),
                "联系我们",
                "LoginBox",
                "Contact"));
        };
        contactLink.Hover();
        contactLink.SetForegroundKey("Brush.Link");
        Line midLine = new()
        {
            StartPoint = new(0, 0),
            EndPoint = new(0, 11),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new(13, 0, 13, 0),
        };
            midLine.Bind(
                Shape.StrokeProperty,
                new DynamicResourceExtension("Brush.Border12"));
        linkDock.AddChild(solutionLink, Dock.Left);
        linkDock.AddChild(midLine, Dock.Left);
        linkDock.AddChild(contactLink, Dock.Right);
        messageWindow.text_dock_panel.Children.Add(linkDock);
        // Shown modeless with the login window as owner, so the login form stays usable behind it.
        messageWindow.Show(_parentWindow);
    }

    /// <summary>
    /// 设置当前登录窗口的用户登录历史记录文件路径
    /// </summary>
    public string GetUserHistoryPath()
    {
        // Trailing separators are trimmed first, so paths with and without a final slash give the
        // same file. The GBK bytes of the directory are hashed with ByteHelper's CRC and
        // lower-cased, giving one history file per install directory under the auth config folder.
        var basedir = ApplicationHelper.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var bytes = EncodingHelper.GbkEncoding.GetBytes(basedir);
        var crcHash = ByteHelper.GetCRCStr(bytes).ToLowerInvariant();
        return Path.Combine(AppPaths.AuthConfigDir, crcHash + "-login-history.json");
    }

    private void LoadUserRecordHistory()
    {
        var userhistoryPath = UserHistoryPath;
        // No file means a first run; the history stays empty and no error is logged.
        if (!File.Exists(userhistoryPath))
            return;

        try
        {
            UserRecordHistory.Load(userhistoryPath);
            _userNameBox.RefreshDropDownState();
        }
        catch (Exception ex)
        {
            LogLoginError("LoadUserRecordHistory", $"加载历史记录失败。path={userhistoryPath}, exception={ex}");
        }
    }

    /// <summary>
    /// True once Dispose has cancelled the shared token source.
    /// </summary>
    public bool IsCancelling()
    {
        return _loginCts.IsCancellationRequested;
    }

    /// <summary>
    /// Drop-down source: guest and blank records are left out, and names equal after trimming
    /// trailing spaces collapse to the last one. Example: "alice", "alice " and "bob" give the
    /// "alice " record and "bob".
    /// </summary>
    private IReadOnlyList<UserRecord> GetDisplayUserRecords()
    {
        return UserRecordHistory
            .Where(record => record != null &&
                             !record.IsGuest() &&
                             !string.IsNullOrWhiteSpace(record.InputedUserName))
            .GroupBy(record => record.InputedUserName.TrimEnd(), StringComparer.Ordinal)
            .Select(group => group.Last())
            .ToList();
    }

    /// <summary>
    /// Puts a history record into the form: expiry and password-change cue, saved-credential
    /// checks, optional checkbox sync, placeholder or empty password, then the button state.
    /// Checkbox handlers are suppressed throughout and the guard is cleared in finally.
    /// </summary>
    private void ApplyUserRecordState(
        UserRecord? userRecord,
        bool syncLoginOptionsFromHistory = false)
    {
        _isApplyingLoginOptionState = true;
        try
        {
            if (userRecord == null)
            {
                LoginData.ExpireTimestamp = string.Empty;
                LoginData.ModifyPasswordCue = true;
                ApplyPasswordBoxState(string.Empty, PasswordInputMode.Empty);

                if (syncLoginOptionsFromHistory)
                {
                    _savePasswordCheckbox.IsChecked = false;
                    _autoLoginCheckbox.IsChecked = false;
                }

                RefreshLoginButtonState(null);
                return;
            }

            LoginData.ExpireTimestamp = userRecord.ExpireTimestamp;
            LoginData.ModifyPasswordCue = userRecord.NeetPromptChangePassword;

            var hasSavedCredential = HasSavedCredential(userRecord);
            // A record marked as saved whose credential the store cannot return is cleaned up at
            // once, so the form never shows a placeholder it cannot back.
            if (hasSavedCredential && !CanUseStoredCredential(userRecord.InputedUserName))
            {
                ClearUnavailableStoredCredential(userRecord);
                hasSavedCredential = false;
            }

            // Syncing only happens on load, AutoLogin and after deletes; user-driven selections
            // keep the current checkbox choices.
            if (syncLoginOptionsFromHistory)
            {
                _savePasswordCheckbox.IsChecked = hasSavedCredential;
                SetAutoLoginCheckbox(hasSavedCredential && _autoLoginFlag);
            }

            // Example: a saved record with the save box checked shows "********" in placeholder
            // mode, which enables login with nothing typed; with the box unchecked the password
            // stays empty.
            var canUseStoredCredentialPlaceholder = hasSavedCredential &&
                                                    _savePasswordCheckbox.IsChecked == true;
            ApplyPasswordBoxState(
                canUseStoredCredentialPlaceholder ? StoredCredentialPlaceholderText : string.Empty,
                canUseStoredCredentialPlaceholder
                    ? PasswordInputMode.StoredCredentialPlaceholder
                    : PasswordInputMode.Empty);

            RefreshLoginButtonState(userRecord);
        }
        finally
        {
            _isApplyingLoginOptionState = false;
        }
    }

    private static bool HasSavedCredential(UserRecord? userRecord)
    {
        return userRecord != null && userRecord.IsPasswordSaved;
    }

    /// <summary>
    /// Sets the auto box with handlers suppressed; checking it also checks the save box, keeping
    /// auto-login from being on while remembering is off.
    /// </summary>
    private void SetAutoLoginCheckbox(bool isChecked)
    {
        _isApplyingLoginOptionState = true;
        try
        {
            _autoLoginCheckbox.IsChecked = isChecked;

            if (isChecked)
                _savePasswordCheckbox.IsChecked = true;
        }
        finally
        {
            _isApplyingLoginOptionState = false;
        }
    }

    private void RefreshLoginButtonState(UserRecord? userRecord)
    {
        // Login is allowed with a non-blank account plus either typed non-blank text or a usable
        // saved credential; placeholder text alone in ManualInput mode counts as typed text.
        var hasManualPersistableCredential = _passwordInputMode == PasswordInputMode.ManualInput &&
                                             !string.IsNullOrWhiteSpace(_passWordBox.Text);
        var canLoginWithStoredCredential = CanLoginWithStoredCredential(userRecord);

        _loginButton.LoginEnable = !string.IsNullOrWhiteSpace(_userNameBox.Text) &&
                                   (hasManualPersistableCredential || canLoginWithStoredCredential);
    }

    private UserRecord? GetCurrentUserRecord()
    {
        // Looks the record up by the account text as it is now, so a null result means no matching
        // history entry.
        return UserRecordHistory.FindUserhistoryRecord(_userNameBox.Text);
    }

    /// <summary>
    /// Returns the password to send: the stored value when the saved credential can be used, else
    /// the typed text, passed through ConvertInPutPasswordToMd5Encry when conversion is requested.
    /// Placeholder or empty input without a usable credential fails with "please enter password";
    /// an unreadable credential sets missingStoredCredential.
    /// </summary>
    private bool TryResolveActualPassword(
        UserRecord? userRecord,
        bool isPasswordConvert,
        out string actualPassword,
        out string errorMessage,
        out bool missingStoredCredential)
    {
        missingStoredCredential = false;
        errorMessage = string.Empty;
        actualPassword = string.Empty;

        if (CanLoginWithStoredCredential(userRecord))
        {
            if (TryGetStoredCredential(userRecord!.InputedUserName, out actualPassword))
                return true;

            missingStoredCredential = true;
            errorMessage = "已保存的登录凭据不可用，请重新输入密码";
            return false;
        }

        if (_passwordInputMode != PasswordInputMode.ManualInput)
        {
            errorMessage = "请输入密码";
            return false;
        }

        actualPassword = _passWordBox.Text;
        if (!string.IsNullOrWhiteSpace(actualPassword))
        {
            if (isPasswordConvert)
            {
                // SaveUserRecord later stores this converted value, which is why the
                // stored-credential branch above uses the saved value without converting it again.
                actualPassword = actualPassword.ConvertInPutPasswordToMd5Encry();
            }

            return true;
        }

        errorMessage = "请输入密码";
        return false;
    }

    /// <summary>
    /// All store calls go through CredentialScope, so credentials from different install
    /// directories stay apart.
    /// </summary>
    private bool TryGetStoredCredential(string userName, out string actualPassword)
    {
        return _credentialStore.TryGetCredential(CredentialScope, userName, out actualPassword);
    }

    private bool TryGetCachedGuestUser(out UserRecord guestUserRecord, out string actualPassword)
    {
        guestUserRecord = null!;
        actualPassword = string.Empty;

        // Takes the newest non-blank guest record in history order.
        var cachedGuestRecord = UserRecordHistory.LastOrDefault(
            record => record != null && record.IsGuest() && !string.IsNullOrWhiteSpace(record.InputedUserName));
        if (cachedGuestRecord == null)
            return false;

        // A guest record without a saved flag or a readable credential is removed together with
        // its stored credential, so the caller registers a new guest.
        if (!cachedGuestRecord.IsPasswordSaved ||
            !TryGetStoredCredential(cachedGuestRecord.InputedUserName, out actualPassword))
        {
            LogLoginError(
                "GuestLogin",
                $"本地游客缓存缺少可用凭据，已清理后回退到重新申请。user={cachedGuestRecord.InputedUserName}");
            RemoveCachedGuestUser(cachedGuestRecord, deleteStoredCredential: true);
            return false;
        }

        // A clone is returned, so changes made during the login do not alter the record held in
        // history.
        guestUserRecord = cachedGuestRecord.Clone();
        guestUserRecord.IsPasswordSaved = true;
        return true;
    }

    /// <summary>
    /// Checks only that a value can be read; the value is discarded.
    /// </summary>
    private bool CanUseStoredCredential(string userName)
    {
        return _credentialStore.TryGetCredential(CredentialScope, userName, out _);
    }

    private bool TrySaveStoredCredential(string userName, string actualPassword)
    {
        return _credentialStore.SaveCredential(CredentialScope, userName, actualPassword);
    }

    private void DeleteStoredCredential(string userName)
    {
        // A failed delete is only logged; callers continue as if it succeeded.
        if (!_credentialStore.DeleteCredential(CredentialScope, userName))
            LogLoginError("DeleteStoredCredential", $"删除系统凭据失败。user={userName}");
    }

    /// <summary>
    /// Removes an account chosen for deletion in the drop-down. The current-input and active flags
    /// are read before the record is deleted, the credential and history entry are removed, and a
    /// failed file write restores the snapshot. Deleting the active account also turns global
    /// auto-login off.
    /// </summary>
    private void DeleteVisibleUserRecord(UserRecord userRecord)
    {
        if (userRecord == null || string.IsNullOrWhiteSpace(userRecord.InputedUserName))
            return;

        var userName = userRecord.InputedUserName;
        var snapshot = CaptureLoginPersistenceSnapshot(userName);
        var removingCurrentInputUser = string.Equals(_userNameBox.Text, userName, StringComparison.Ordinal);
        var removingActiveUser = string.Equals(UserRecordHistory.ActiveUserName, userName, StringComparison.Ordinal);

        DeleteStoredCredential(userName);
        UserRecordHistory.DeleteUser(userName);

        if (removingActiveUser)
        {
            UserRecordHistory.ActiveUserName = string.Empty;
            if (_autoLoginFlag)
            {
                LoginManager.instance.SetAutoValue(false);
                _autoLoginFlag = false;
            }
        }

        if (!UserRecordHistory.Save(UserHistoryPath))
        {
            LogLoginError("DeleteVisibleUserRecord", $"删除历史账号后写回失败，开始回滚。path={UserHistoryPath}, user={userName}");
            RestoreLoginPersistenceSnapshot(snapshot);
            return;
        }

        // Only when the deleted account was in the field is the form emptied; otherwise the button
        // is just recomputed for the remaining text.
        if (removingCurrentInputUser)
        {
            _userNameBox.Text = string.Empty;
            ApplyUserRecordState(null, syncLoginOptionsFromHistory: true);
            _loginButton.LoginEnable = false;
        }
        else
        {
            RefreshLoginButtonState(GetCurrentUserRecord());
        }

        _userNameBox.RefreshDropDownState();
    }

    /// <summary>
    /// Drops a guest record and optionally its credential. A failed history write is only logged,
    /// without rollback.
    /// </summary>
    private void RemoveCachedGuestUser(UserRecord guestUserRecord, bool deleteStoredCredential)
    {
        if (guestUserRecord == null)
            return;

        if (deleteStoredCredential)
            DeleteStoredCredential(guestUserRecord.InputedUserName);

        UserRecordHistory.DeleteUser(guestUserRecord.InputedUserName);
        if (!UserRecordHistory.Save(UserHistoryPath))
        {
            LogLoginError(
                "RemoveCachedGuestUser",
                $"游客缓存状态写回失败。path={UserHistoryPath}, user={guestUserRecord.InputedUserName}");
            return;
        }

        _userNameBox.RefreshDropDownState();
    }

    /// <summary>
    /// Turns a record that claims a saved password into one without it: store entry removed, both
    /// boxes unchecked, global auto-login off, record kept as active and written back.
    /// </summary>
    private void ClearUnavailableStoredCredential(UserRecord userRecord)
    {
        if (userRecord == null)
            return;

        userRecord.IsPasswordSaved = false;
        DeleteStoredCredential(userRecord.InputedUserName);
        _savePasswordCheckbox.IsChecked = false;
        SetAutoLoginCheckbox(false);

        if (_autoLoginFlag)
        {
            LoginManager.instance.SetAutoValue(false);
            _autoLoginFlag = false;
        }

        UserRecordHistory.SetActiveUser(userRecord);
        if (!UserRecordHistory.Save(UserHistoryPath))
        {
            LogLoginError(
                "ClearUnavailableStoredCredential",
                $"失效凭据状态写回失败。path={UserHistoryPath}, user={userRecord.InputedUserName}");
        }

        _userNameBox.RefreshDropDownState();
        RefreshLoginButtonState(userRecord);
    }

    private LoginPersistenceSnapshot CaptureLoginPersistenceSnapshot(string userName)
    {
        // The record is cloned so later changes to the live record do not alter the snapshot; the
        // credential is only read when the record was marked as saved.
        var previousRecord = UserRecordHistory.FindUserhistoryRecord(userName)?.Clone();
        var storedCredential = string.Empty;
        var hadStoredCredential = previousRecord?.IsPasswordSaved == true &&
                                  TryGetStoredCredential(userName, out storedCredential);

        return new LoginPersistenceSnapshot(
            userName,
            UserRecordHistory.ActiveUserName,
            previousRecord,
            hadStoredCredential,
            hadStoredCredential ? storedCredential : string.Empty);
    }

    /// <summary>
    /// Puts back the stored credential, or deletes it when there was none, restores the active
    /// name, replaces the record with a clone of the old one, saves again and reapplies the form.
    /// Example: a first save for a new account removes both its credential and its record.
    /// </summary>
    private void RestoreLoginPersistenceSnapshot(LoginPersistenceSnapshot snapshot)
    {
        if (snapshot.HadStoredCredential)
        {
            if (!TrySaveStoredCredential(snapshot.UserName, snapshot.StoredCredential))
                LogLoginError(
                    "RestoreLoginPersistenceSnapshot",
                    $"恢复系统凭据失败。user={snapshot.UserName}");
        }
        else
        {
            DeleteStoredCredential(snapshot.UserName);
        }

        UserRecordHistory.ActiveUserName = snapshot.ActiveUserName;
        UserRecordHistory.DeleteUser(snapshot.UserName);
        if (snapshot.PreviousRecord != null)
            UserRecordHistory.UpdateUser(snapshot.PreviousRecord.Clone());

        if (!UserRecordHistory.Save(UserHistoryPath))
        {
            LogLoginError(
                "RestoreLoginPersistenceSnapshot",
                $"回滚后的历史记录重新保存失败。path={UserHistoryPath}, user={snapshot.UserName}");
        }

        ApplyUserRecordState(snapshot.PreviousRecord);
        _userNameBox.RefreshDropDownState();
    }

    /// <summary>
    /// Captured state for one account: its previous record and credential plus the active account
    /// name, enough to undo one failed write.
    /// </summary>
    private sealed record LoginPersistenceSnapshot(
        string UserName,
        string ActiveUserName,
        UserRecord? PreviousRecord,
        bool HadStoredCredential,
        string StoredCredential);

    /// <summary>
    /// A saved credential is used only when all hold: save box checked, record present and marked
    /// as saved, and the box showing exactly the placeholder in placeholder mode.
    /// </summary>
    private bool CanLoginWithStoredCredential(UserRecord userRecord)
    {
        return _savePasswordCheckbox.IsChecked == true &&
               userRecord != null &&
               userRecord.IsPasswordSaved &&
               _passwordInputMode == PasswordInputMode.StoredCredentialPlaceholder &&
               string.Equals(_passWordBox.Text, StoredCredentialPlaceholderText, StringComparison.Ordinal);
    }

    private LoginPerfTrace CreateLoginPerfTrace(
        UserRecord? userRecord,
        bool isThirdLogin,
        bool isAccountPasswordLogin,
        string? triggerSource)
    {
        // With no explicit source the label is chosen from the flags: third-party first, then
        // account-password, else credential reuse.
        var resolvedTriggerSource = string.IsNullOrWhiteSpace(triggerSource)
            ? isThirdLogin
                ? "third-login"
                : isAccountPasswordLogin
                    ? "account-password-login"
                    : "credential-reuse-login"
            : triggerSource;
        return new LoginPerfTrace(
            Interlocked.Increment(ref _loginAttemptSequence),
            userRecord?.InputedUserName,
            resolvedTriggerSource,
            isThirdLogin,
            isAccountPasswordLogin);
    }

    /// <summary>
    /// The mode is set before the text so the button refresh inside OnPasswordChanged already sees
    /// the new mode, while the guard stops the mode being recomputed from the text.
    /// </summary>
    private void ApplyPasswordBoxState(string passwordText, PasswordInputMode mode)
    {
        _isApplyingPasswordState = true;
        try
        {
            _passwordInputMode = mode;
            _passWordBox.Text = passwordText;
        }
        finally
        {
            _isApplyingPasswordState = false;
        }
    }
    #endregion

    #region Resource Release
    /// <summary>
    /// Runs the cleanup once; later calls do nothing because _disposedValue is set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                AppearanceSettingsManager.Instance.LoginLeftBgImageChanged -= OnLoginLeftBgImageChanged;
                _loginLoadingAnimation.Stop();
                // 取消异步任务
                _loginCts.Cancel();
                _loginCts.Dispose();
            }

            _disposedValue = true;
        }
    }

    /// <summary>
    /// Standard dispose pattern: managed cleanup runs through Dispose(true) and finalisation is
    /// suppressed.
    /// </summary>
    public void Dispose()
    {
        // 不要更改此代码。请将清理代码放入“Dispose(bool disposing)”方法中
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
    #endregion
}
