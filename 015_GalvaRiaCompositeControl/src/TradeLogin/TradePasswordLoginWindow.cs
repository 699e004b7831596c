/*
 * Shows a fixed-size modal dialog that asks for the trade password of one company, counter and
 * account, and logs in through the ITradeLoginService resolved from ServiceLocator. The window
 * builds a private content control and passes it two callbacks. On success the window raises
 * LoginSuccess and closes. For forgotten passwords it raises ForgotPassword, or falls back to the
 * FuturesLoginWindow contact dialog when nothing is subscribed. The footer's primary button reads
 * the content's LoginButtonText and CanConfirm, and the content calls NotifyDialogStateChanged
 * whenever the password text or the in-progress flag changes either value.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;
using static GalvaRia.UI.Themes;

namespace GalvaRia.CompositeControl.TradeLogin;

/// <summary>
/// Desktop follow-up inputs match the host-window option dialog footer default layout: credential fields plus a stretched primary action.
/// </summary>
public class TradePasswordLoginWindow : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// The fixed size is reused as the minimum size below, so the credential layout cannot be
    /// squeezed smaller than designed.
    /// </summary>
    private const double PasswordWindowWidth = 320;
    private const double PasswordWindowHeight = 198;

    /// <summary>Callback triggered after successful login.</summary>
    public event Action<BrokerAccount>? LoginSuccess;

    /// <summary>Hook for follow-up flows to intercept standardized forgot-password guidance.</summary>
    public event Action? ForgotPassword;

    /// <summary>
    /// Company and counter are read without null checks when a login is attempted, so callers must
    /// supply both.
    /// </summary>
    public TradePasswordLoginWindow(ICompany company, Counter counter, string account, string displayName)
        : base("输入交易密码", null, PasswordWindowWidth, PasswordWindowHeight)
    {
        MinWidth = PasswordWindowWidth;
        MinHeight = PasswordWindowHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var dialogContent = new TradePasswordDialogContent(
            company,
            counter,
            account,
            displayName,
            account => {
                // Subscribers receive the same BrokerAccount that was logged in, including the
                // entered password, before the window closes.
                LoginSuccess?.Invoke(account);
                Close();
            },
            () => {
                // Any subscriber to ForgotPassword replaces the built-in guidance entirely; the
                // fallback task is started and its result is not awaited.
                if (ForgotPassword != null)
                {
                    ForgotPassword();
                }
                else
                {
                    _ = FuturesLoginWindow.ShowForgotContactDialogAsync(this, company);
                }
            });

        // The label delegate is static and gets the dialog content as an argument; if the cast
        // fails it falls back to the plain login label.
        ConfigureStandardDialogContent(dialogContent, GalvaRiaModalDialogFooterConfig.CreatePrimaryStretch(
            "登录",
            static dialogContent => (dialogContent as TradePasswordDialogContent)?.LoginButtonText ?? "登录",
            buttonSize: GalvaRiaControlSize.Medium,
            buttonHeight: TradePasswordDialogContent.LoginButtonHeight),
            dialogContent);

        // Escape closes the window without raising LoginSuccess, even while a login is in
        // progress.
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        };
    }

    /// <summary>
    /// Trade password form for desktop follow-up login; only the trade password is editable.
    /// </summary>
    private sealed class TradePasswordDialogContent : GalvaRiaModalDialogContentBase {
        private const double PasswordInputHeight = 36;
        /// <summary>
        /// Public so the outer window can give the footer button the same height.
        /// </summary>
        public const double LoginButtonHeight = 32;

        private readonly ICompany _company;
        private readonly Counter _counter;
        private readonly string _account;
        private readonly string _displayName;
        private readonly Action<BrokerAccount> _onLoginSuccess;
        private readonly Action _onForgotPasswordRequested;
        /// <summary>
        /// Resolved once at construction and may be null; ConfirmAsync reports an error instead of
        /// throwing in that case.
        /// </summary>
        private readonly ITrade? _tradeService;
        private TradePasswordInputField? _passwordField;
        private TextBlock? _errorText;
        /// <summary>
        /// True only while ConfirmAsync awaits the login; it disables confirmation, changes the
        /// button label and rejects re-entrant calls.
        /// </summary>
        private bool _isLogging;

        public TradePasswordDialogContent(
            ICompany company,
            Counter counter,
            string account,
            string displayName,
            Action<BrokerAccount> onLoginSuccess,
            Action onForgotPasswordRequested) {
            _company = company;
            _counter = counter;
            _account = account ?? string.Empty;
            // Falls back to the account when the display name is blank, e.g. displayName "  " with
            // account "1001" shows "1001"; both null shows empty text.
            _displayName = string.IsNullOrWhiteSpace(displayName) ? account ?? string.Empty : displayName;
            _onLoginSuccess = onLoginSuccess;
            _onForgotPasswordRequested = onForgotPasswordRequested;
            _tradeService = ServiceLocator.GetService<ITrade>();
            // BuildContent assigns _passwordField and _errorText, which the error helpers later
            // dereference with the null-forgiving operator.
            Content = BuildContent();
        }

        public string LoginButtonText => _isLogging ? "登录中..." : "登录";

        /// <summary>
        /// Confirmation is allowed only with a non-empty password and no login already running.
        /// </summary>
        public override bool CanConfirm => !_isLogging && !string.IsNullOrEmpty(_passwordField?.Password);

        public override void OnDialogOpened() => _passwordField?.Focus();

        /// <summary>
        /// Returns true only when the login service reports success; every other path shows a
        /// message under the field and returns false, leaving the dialog open.
        /// </summary>
        public override async Task<bool> ConfirmAsync() {
            if (_isLogging)
            {
                return false;
            }

            // Clears any previous error first, so a stale message never stays visible during a new
            // attempt.
            ClearLoginErrorUi();
            var password = _passwordField?.Password ?? string.Empty;
            if (string.IsNullOrEmpty(password))
            {
                ShowLoginErrorUi("请输入交易密码");
                return false;
            }

            _isLogging = true;
            // Notifies the dialog right after setting the flag so the button shows the in-progress
            // label and becomes disabled before the await.
            NotifyDialogStateChanged();

            try
            {
                // This check sits inside the try so the finally block still resets the in-progress
                // flag on this early return.
                if (_tradeService == null)
                {
                    ShowLoginErrorUi("交易服务未初始化");
                    return false;
                }

                // ApiID is always 0 for this dialog; only the password comes from user input.
                var account = new BrokerAccount
                {
                    CompanyID = _company.CompanyID,
                    CounterID = _counter.CounterID,
                    AccountID = _account,
                    Password = password,
                    ApiID = 0
                };

                // Unlike the trade service, the login service is looked up on each attempt.
                var loginService = ServiceLocator.GetService<ITradeLoginService>();
                if (loginService == null)
                {
                    ShowLoginErrorUi("交易登录服务未就绪");
                    return false;
                }

                // The timeout retry is skipped only when the trade helper reports native test
                // speed for this counter type (same flag as FuturesLoginWindow passes).
                var result = await loginService.BeginLoginWithRetry(
                    account,
                    checkAccess: true,
                    isReTry: !_tradeService.TradeHelperService.IsNativeTestSpeed(_counter.CounterType));

                if (!result.IsError)
                {
                    // The success callback runs before the finally block, so the window may
                    // already be closing when the flag is reset.
                    _onLoginSuccess(account);
                    return true;
                }

                // A blank ErrorMsg is replaced by a generic message in ShowLoginErrorUi.
                ShowLoginErrorUi(result.ErrorMsg);
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions from the service are logged, and their message is shown to the user
                // instead of propagating to the dialog.
                LogHelper.Trade.LogError($"TradePasswordLoginWindow: {ex.Message}");
                ShowLoginErrorUi(ex.Message);
                return false;
            }
            finally
            {
                _isLogging = false;
                // Resetting and notifying in finally re-enables the button after success, failure
                // or exception alike.
                NotifyDialogStateChanged();
            }
        }

        /// <summary>
        /// Nests account name and password field in a padded card, then adds the assist row, all
        /// inside an outer padded border.
        /// </summary>
        private Control BuildContent() {
            var stack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Top
            }
            .WithSpacingMetric(ComponentMetricKeys.GapSm); // 登录区内部：账户名 -> 密码区 -> 辅助行

            var formStack = new FxStackPanel
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Stretch
            }.WithSpacingMetric(ComponentMetricKeys.GapXs); // 密码区内部：账户名 -> 密码输入框
            formStack.Children.Add(BuildAccountNameRow());

            // The field has no corner-radius or focus-only brush parameters.
            _passwordField = new TradePasswordInputField(
                inputHeight: PasswordInputHeight,
                placeholderText: "输入交易密码");
            // Each keystroke re-evaluates CanConfirm so the footer button enables as soon as text
            // is entered.
            _passwordField.PasswordChanged += () => NotifyDialogStateChanged();
            // A login requested from the field bypasses the footer but goes through the same
            // _isLogging guard, so overlapping logins are rejected.
            _passwordField.LoginRequested += async () => await ConfirmAsync();
            formStack.Children.Add(_passwordField);

            var formCard = new FxBorder { Child = formStack, HorizontalAlignment = HorizontalAlignment.Stretch }
                .WithPaddingMetrics(
                    ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm,
                    ComponentMetricKeys.PaddingNone, ComponentMetricKeys.PaddingSm); // 密码区横、竖内边距
            stack.Children.Add(formCard);

            stack.Children.Add(BuildPasswordAssistRow());

            var panel = new FxBorder
            {
                Child = stack,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            }.WithPaddingMetrics(
                ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, 
                ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm); // 外圈：窗体边 -> 登录区

            return panel;
        }

        /// <summary>
        /// A single star column lets the name take the full width of the form.
        /// </summary>
        private Control BuildAccountNameRow() {
            var accountRow = new FxGrid { HorizontalAlignment = HorizontalAlignment.Stretch };
            accountRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            var accountNameText = new FxTextBlock
            {
                Text = _displayName,
                FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = Fonts[LineHeightKeys.Height18]
            }.WithForegroundKey("Brush.TextPrimary").WithFontSizeKey(FontKeys.Smaller);
            Grid.SetColumn(accountNameText, 0);
            accountRow.Children.Add(accountNameText);
            return accountRow;
        }

        /// <summary>
        /// The error text takes the star column and trims with an ellipsis, while the forgot link
        /// sizes to its content on the right, so long errors never push the link out.
        /// </summary>
        private Control BuildPasswordAssistRow() {
            var assistRow = new FxGrid
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                MinHeight = Fonts[LineHeightKeys.Height14]
            };
            // MinHeight set above keeps the row height stable when the error text is hidden.
            assistRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            assistRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            _errorText = new FxTextBlock
            {
                Text = string.Empty,
                IsVisible = false,
                TextWrapping = TextWrapping.NoWrap,
                TextTrimming = TextTrimming.CharacterEllipsis,
                HorizontalAlignment = HorizontalAlignment.Left,
                TextAlignment = TextAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = Fonts[LineHeightKeys.Height14]
            }.WithForegroundKey("Brush.StatusError100").WithFontSizeKey(FontKeys.Smaller);

            // The link is hidden only when CompanyID equals "MoNiSDK"; a null company leaves it
            // visible.
            var forgotLink = new FxTextBlock
            {
                Text = "忘记密码",
                IsVisible = _company?.CompanyID != "MoNiSDK",
                Cursor = new Cursor(StandardCursorType.Hand),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                LineHeight = Fonts[LineHeightKeys.Height14]
            }.WithForegroundKey("Brush.TextBrand").WithFontSizeKey(FontKeys.Smaller);
            // Tapping only invokes the callback handed in by the window, which decides between the
            // event and the fallback dialog.
            forgotLink.Tapped += (_, _) => _onForgotPasswordRequested();

            Grid.SetColumn(_errorText, 0);
            Grid.SetColumn(forgotLink, 1);
            assistRow.Children.Add(_errorText);
            assistRow.Children.Add(forgotLink);

            return assistRow;
        }

        /// <summary>
        /// Also clears the field's error state, so the field and the message change together.
        /// </summary>
        private void ClearLoginErrorUi() {
            _errorText!.Text = string.Empty;
            _errorText!.IsVisible = false;
            _passwordField?.SetError(false);
        }

        private void ShowLoginErrorUi(string message) {
            // Whitespace or empty messages become a generic retry prompt, so the visible error row
            // is never blank.
            _errorText!.Text = string.IsNullOrWhiteSpace(message) ? "登录失败，请稍后重试" : message;
            _errorText!.IsVisible = true;
            _passwordField?.SetError(true);
        }
    }
}
