/*
 * Runs the login window: it loads saved preferences and privacy consent off the UI thread, then
 * turns each login command into an authentication attempt and, on success, hands over to the
 * product bootstrapper. Every attempt goes through StartLoginAsync, which allows only one at a
 * time. It is rejected while `_busy`, before `_ready` is set, after close or commit, or while a
 * child dialog is tracked in `_loginChild`. Each attempt gets a token linked to `_session`, so
 * closing the window or ending the session cancels it. Password, saved-credential, guest,
 * SMS-callback and web-page logins meet in one authentication call, with optional risk
 * verification. A per-kind persistence step follows, then the quote connection and session
 * hand-off.
 */
using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using GalvaRia.CompositeControl;
using GalvaRia.Http;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Quote;
using GalvaRia.Interface.TradeConnect;
using GalvaRia.Logging;
using GalvaRia.Product.LoginBox;
using GalvaRia.Product.LoginBox.Settings;
using GalvaRia.Product.Shell;
using GalvaRia.UI;

namespace GalvaRia.Product.Login;

public sealed partial class AiLoginWindow : GalvaRiaWindow
{
    /// <summary>
    /// The view shows every state this class publishes, and its ModeChanged, SettingsRequested and
    /// AccountSelected events drive the handlers below.
    /// </summary>
    private readonly AiLoginView _view = new();
    private readonly IAuthenticationService _authentication;
    private readonly AiQuoteLoginFlow _authenticationFlow;
    private readonly IQuoteDataCore _quotes;
    private readonly ILoginCredentialStore _credentials;
    private readonly AiProductBootstrapper _product;
    /// <summary>
    /// Lives for the whole login phase. OnClosed cancels it if no session was committed, and the
    /// bootstrapper's session-ending callback cancels and disposes it.
    /// </summary>
    private readonly CancellationTokenSource _session = new();

    /// <summary>
    /// Created on the first switch into SMS mode and reused on later switches; set back to null on
    /// close.
    /// </summary>
    private GalvaRiaBrowserView? _smsBrowser;
    /// <summary>
    /// Holds the "new_login_success" payload from the SMS page until the completion event arrives
    /// in OnSmsMessage.
    /// </summary>
    private GalvaRiaWebLoginCallback? _smsCredential;
    /// <summary>
    /// The modal child currently open. While it is set, new logins, the settings dialog and SMS
    /// agreement actions are refused, and OnClosed closes it.
    /// </summary>
    private Window? _loginChild;
    /// <summary>
    /// Token source of the running attempt, linked to `_session`; only the attempt that still owns
    /// it resets it to null.
    /// </summary>
    private CancellationTokenSource? _attempt;
    private Task _operation = Task.CompletedTask;
    private string _status = "请输入同花顺账号和密码";
    private string? _error;
    private AiLoginPreferences _preferences = new();
    private bool _closed;
    private bool _committed;
    private bool _busy;
    private bool _ready;
    /// <summary>
    /// Raised on every account selection, so a slower earlier preference load cannot overwrite the
    /// result of a later selection.
    /// </summary>
    private int _accountSelectionVersion;
    private readonly Action _privacyConsented;
    /// <summary>
    /// Makes RecordPrivacyConsentAsync act once per window.
    /// </summary>
    private bool _privacyConsentRecorded;

    public AiLoginWindow(
        IAuthenticationService authentication,
        IQuoteDataCore quotes,
        ILoginCredentialStore credentials,
        Func<AiShellWindow> createShell,
        Action sessionEnding,
        Action privacyConsented,
        string productName = "同花顺AI")
        : base(string.Empty, null, 960, 600, false, GalvaRiaWindowCloseMode.Hide, true, false, null)
    {
        _privacyConsented = privacyConsented;
        _authentication = authentication;
        _authenticationFlow = new AiQuoteLoginFlow(authentication);
        _quotes = quotes;
        _credentials = credentials;
        // When the session ends, this callback cancels and disposes the session token before it
        // runs the caller's sessionEnding action.
        _product = new AiProductBootstrapper(createShell, () =>
        {
            _session.Cancel();
            _session.Dispose();
            sessionEnding();
        });
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AppIconProvider.ApplyTo(this);
        ShowMaximizeButton = false;
        ShowMinimizeButton = true;
        AutomationProperties.SetName(this, productName + " · 登录");
        ExtendClientAreaToDecorationsHint = true;
        ExtendClientAreaTitleBarHeightHint = 37;
        WindowDecorations = WindowDecorations.Full;
        WindowContent = _view;
        // With DataContext set to this window, the view can bind to SubmitCommand and
        // OpenLoginCommand, which the RelayCommand attributes generate from SubmitAsync and
        // OpenLoginAsync.
        _view.DataContext = this;
        _view.ModeChanged += OnLoginModeChanged;
        _view.SettingsRequested += OnSettingsRequested;
        _view.AccountSelected += OnAccountSelected;
        Opened += OnOpened;
        Closed += OnClosed;
    }

    /// <summary>
    /// Async void Opened handler. The shadow change is posted at Background priority and skipped if
    /// the window closed first.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_closed)
            {
                SetMacNativeWindowShadow(false);
            }
        }, DispatcherPriority.Background);
        // Set inside the worker lambda and read only after the await has completed.
        bool privacyAccepted = false;
        bool savedCredentialAvailable = false;
        // The consent check, the preference file and the credential store are read on the thread
        // pool so the UI thread is not blocked.
        var preferences = await Task.Run(() =>
        {
            privacyAccepted = AiPrivacyConsent.IsAccepted();
            var value = AiLoginPreferences.LoadStartup();
            if (value.RememberPassword)
            {
                // A saved credential counts as available only if the store returns it and the
                // password is not blank.
                savedCredentialAvailable = _credentials.TryGetCredential(
                    "ai-product.quote-login",
                    value.Account,
                    out string? password) && !string.IsNullOrWhiteSpace(password);
            }
            return value;
        });
        // The window may have closed while the worker ran; then nothing is applied.
        if (_closed)
        {
            return;
        }
        _preferences = preferences;
        _view.ApplyPreferences(preferences);
        // The preferences claim a remembered password that the store cannot supply. The in-memory
        // flags are cleared and the error is shown.
        if (_preferences.RememberPassword && !savedCredentialAvailable)
        {
            ClearUnavailableSavedCredential();
            PublishState();
        }
        _view.SetPrivacyConsent(privacyAccepted);
        // Until this is set, StartLoginAsync refuses to start, so automatic login cannot run
        // before the preferences are applied.
        _ready = true;
        PublishState();
        if (_view.AutomaticLoginPending)
        {
            await StartLoginAsync(new LoginRequest("login.saved", _view.Account, Remember: _view.RememberPassword, AutoLogin: _view.AutoLogin));
        }
    }

    /// <summary>
    /// Uses the saved-credential command when the view says it is showing a stored password;
    /// otherwise it sends the typed password.
    /// </summary>
    [RelayCommand]
    private Task SubmitAsync() => StartLoginAsync(
        new LoginRequest(_view.UseSavedCredential ? "login.saved" : "login.password",
            _view.Account, _view.Password, _view.RememberPassword, _view.AutoLogin));

    /// <summary>
    /// Ignored while closed or busy. `_ready` is cleared during the load, so no login starts with
    /// the preferences of the previous account.
    /// </summary>
    private async void OnAccountSelected(string account)
    {
        if (_closed || _busy)
        {
            return;
        }
        int version = ++_accountSelectionVersion;
        _ready = false;
        try
        {
            PublishState();
            var preferences = await Task.Run(() =>
            {
                var result = AiLoginPreferences.Load().ForAccount(account);
                if (result.RememberPassword)
                {
                    // A remembered flag without a non-blank stored password is turned off, along
                    // with auto login and the saved length.
                    if (!_credentials.TryGetCredential(
                            "ai-product.quote-login", account, out string? password)
                        || string.IsNullOrWhiteSpace(password))
                    {
                        result.RememberPassword = false;
                        result.AutoLogin = false;
                        result.SavedPasswordLength = 0;
                    }
                }
                return result;
            }, _session.Token);
            // Drops the result if the window closed or a newer selection started during the load.
            if (_closed || version != _accountSelectionVersion)
            {
                return;
            }
            _preferences = preferences;
            _view.ApplyPreferences(preferences);
            _error = null;
        }
        catch (OperationCanceledException) when (_closed)
        {
            return;
        }
        catch (Exception exception)
        {
            LogFailure("select-account", exception);
            _error = "历史账号加载失败，请手动输入。";
        }
        finally
        {
            // Only the newest selection turns `_ready` back on, so an older one finishing late
            // cannot unlock the form early.
            if (!_closed && version == _accountSelectionVersion)
            {
                _ready = true;
                PublishState();
            }
        }
    }

    /// <summary>
    /// The command string comes from the view's command parameter, for example "login.guest" or
    /// "login.scan".
    /// </summary>
    [RelayCommand]
    private Task OpenLoginAsync(string? command)
        => StartLoginAsync(new LoginRequest(command!, Remember: _view.RememberPassword, AutoLogin: _view.AutoLogin));

    /// <summary>
    /// Returns a completed task when any guard fails, so repeated clicks while busy do nothing.
    /// Otherwise it marks the window busy, creates the linked attempt source and stores the running
    /// task in `_operation`.
    /// </summary>
    private Task StartLoginAsync(LoginRequest request)
    {
        if (_closed || _committed || !_ready || _busy || _loginChild is not null)
        {
            return Task.CompletedTask;
        }
        _busy = true;
        _error = null;
        _attempt = CancellationTokenSource.CreateLinkedTokenSource(_session.Token);
        var attempt = _attempt;
        _operation = RunLoginAsync(request, attempt);
        return _operation;
    }

    /// <summary>
    /// Runs one attempt in order: agreement check, credential by command kind, authentication,
    /// persistence, then session entry. The finally block always clears the busy state and disposes
    /// this attempt's token source.
    /// </summary>
    private async Task RunLoginAsync(LoginRequest request, CancellationTokenSource attempt)
    {
        var token = attempt.Token;
        try
        {
            // Let the modal launch command unwind before the first nested
            // modal dialog or remote request starts.
            await Task.Yield();
            CheckAttempt(token);
            string command = request.Command;
            // Forgot, register and SMS skip the agreement gate here. SMS only switches the view
            // mode, because the embedded SMS page confirms the agreement itself.
            if (command is not ("login.forgot" or "login.register" or "login.sms")
                && !await ConfirmAgreementAsync(token))
            {
                return;
            }
            if (command == "login.sms")
            {
                _view.SetSmsMode(true);
                return;
            }
            _status = "正在安全登录…";
            PublishState();

            bool remember = request.Remember;
            bool autoLogin = request.AutoLogin;
            string expires = request.Expires;
            string account;
            string password;
            LoginType loginType;
            if (command == "login.password")
            {
                // The account is trimmed but the password is not. Validation happens before the
                // conversion, and the converted value is what is authenticated and saved.
                account = request.Account.Trim();
                password = request.Password;
                if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
                {
                    _error = "请输入账号和密码。";
                    return;
                }
                ValidateCredential(account, password);
                password = PwdExtension.ConvertInPutPasswordToMd5Encry(password);
                loginType = LoginType.Normal;
            }
            else if (command == "login.saved")
            {
                account = request.Account.Trim();
                // These exception messages are not shown; the general catch below logs the
                // exception and shows its own error text instead.
                if (!_preferences.RememberPassword || account != _preferences.Account)
                {
                    throw new InvalidOperationException("该账号没有可用的已保存凭据，请输入密码。");
                }
                if (_preferences.IsSavedCredentialExpired)
                {
                    throw new InvalidOperationException("已保存的登录凭据已过期，请重新验证。");
                }
                // A missing stored entry becomes an empty string, which the blank check below
                // treats as unavailable.
                password = await Task.Run(() => _credentials.TryGetCredential(
                    "ai-product.quote-login", account, out string? value)
                    ? value! : string.Empty, token);
                CheckAttempt(token);
                if (string.IsNullOrWhiteSpace(password))
                {
                    // Clears the remembered flags and pushes them back to the view, so the next
                    // submit asks for a password.
                    ClearUnavailableSavedCredential();
                    _view.ApplyPreferences(_preferences);
                    return;
                }
                ValidateCredential(account, password);
                // A saved credential that came from an SMS or third-party login is authenticated
                // as ThirdWay; other saved credentials are authenticated as Normal.
                loginType = _preferences.IsSmsLogin || _preferences.IsThirdPartyLogin
                    ? LoginType.ThirdWay : LoginType.Normal;
            }
            else if (command == "login.sms.complete")
            {
                // Comes from OnSmsMessage, which passes the SMS page's account and password as
                // they are.
                account = request.Account;
                password = request.Password;
                ValidateCredential(account, password);
                loginType = LoginType.ThirdWay;
            }
            else if (command == "login.guest")
            {
                string? guest = await Task.Run(() => _credentials.TryGetCredential(
                    "ai-product.quote-login.guest", "guest", out string? value)
                    ? value : null, token);
                // The guest entry is stored as account, newline, password. A split limited to two
                // parts keeps any further newlines in the password: "u1\npw" gives ["u1", "pw"].
                // Any other shape registers a new guest.
                var existing = guest?.Split('\n', 2);
                if (existing is [{ } guestAccount, { } guestPassword])
                {
                    account = guestAccount;
                    password = guestPassword;
                }
                else
                {
                    var registration = await _authentication.RegisterNewGuestUserAsync();
                    CheckAttempt(token);
                    if (!registration.IsSuccess)
                    {
                        throw new InvalidOperationException("游客注册未完成，请稍后重试。");
                    }
                    account = registration.Account!;
                    password = registration.Password!;
                    // If the new guest credential cannot be stored, the attempt fails before
                    // authentication.
                    if (!await Task.Run(() => _credentials.SaveCredential(
                        "ai-product.quote-login.guest", "guest",
                        account + "\n" + password), token))
                    {
                        throw new InvalidOperationException("系统凭据存储不可用，无法安全保存游客凭据。");
                    }
                }
                loginType = LoginType.Guest;
            }
            else
            {
                // Scan, third-party, register and forgot commands open a web page; an unknown
                // command throws from OpenLoginPageAsync.
                var credential = await OpenLoginPageAsync(command, token);
                CheckAttempt(token);
                // A finished registration only pre-fills the account and returns to password
                // entry; no authentication happens.
                if (credential?.Type is "register_account_ready")
                {
                    _preferences = new AiLoginPreferences { Account = credential.Account };
                    _view.ApplyPreferences(_preferences);
                    _view.SetSmsMode(false);
                    _status = "注册完成，请输入密码登录";
                    return;
                }
                if (credential is null)
                {
                    _status = "已返回登录页";
                    return;
                }
                // Register and forgot skipped the earlier gate, so this can be their first
                // agreement prompt. For the other commands the view normally already reports
                // acceptance.
                if (!await ConfirmAgreementAsync(token))
                {
                    return;
                }
                account = credential.Account;
                password = credential.Password;
                expires = credential.ExpireTimestamp;
                loginType = LoginType.ThirdWay;
                ValidateCredential(account, password);
            }

            CheckAttempt(token);
            // The risk callback tracks its verification dialog in `_loginChild`. Only an explicit
            // true result counts as verified.
            var result = await _authenticationFlow.AuthenticateAsync(
                account, password, loginType,
                async (riskUrl, riskToken) =>
                {
                    CheckAttempt(riskToken);
                    var dialog = new LoginRiskVerificationDialog(riskUrl);
                    _loginChild = dialog;
                    var closeDialog = () => Dispatcher.UIThread.Post(dialog.Close);
                    // Cancellation closes the dialog through the UI thread. Disposing the
                    // registration when the callback returns stops a later cancellation from
                    // closing a finished dialog.
                    using var registration = riskToken.Register(closeDialog);
                    bool? result = await dialog.ShowDialog<bool?>(this);
                    CheckAttempt(riskToken);
                    return result == true;
                },
                token);
            CheckAttempt(token);
            if (!result.Succeeded)
            {
                _error = $"认证未完成（{result.ErrorCode}），请检查账号、密码或验证状态后重试。";
                return;
            }
            // When background acceptance is on and the login used a saved credential, nothing is
            // persisted.
            bool statelessBackgroundAcceptance = AiLoginPreferences.IsBackgroundAcceptance
                                                 && command == "login.saved";
            // Normal logins save the password length for display. For a typed "abc123" that is 6,
            // from the raw request rather than the converted password. A saved login keeps the
            // stored length, and the reloaded preferences replace `_preferences`.
            if (!statelessBackgroundAcceptance && loginType == LoginType.Normal)
            {
                int passwordLength = command == "login.password"
                    ? request.Password.Length
                    : command == "login.saved" ? _preferences.SavedPasswordLength : 0;
                await Task.Run(() => AiLoginPreferences.Save(
                    _credentials, account, password, remember, autoLogin, passwordLength), token);
                var savedPreferences = await Task.Run(
                    AiLoginPreferences.Load, token);
                _preferences = savedPreferences;
            }
            else if (command == "login.sms.complete")
            {
                await Task.Run(() => AiLoginPreferences.SaveSms(
                    _credentials, account, password, request.Expires), token);
            }
            else if (command is "login.wechat" or "login.qq" or "login.weibo")
            {
                // If the expiry text does not parse, the expiry is 0.
                long.TryParse(expires, out long expiry);
                await Task.Run(() => AiLoginPreferences.SaveThirdParty(
                    _credentials, account, password, remember, autoLogin, expiry), token);
            }
            else if (!statelessBackgroundAcceptance && command == "login.saved"
                     && _preferences.IsThirdPartyLogin)
            {
                await Task.Run(() => AiLoginPreferences.SaveThirdParty(
                    _credentials, account, password, remember, autoLogin,
                    _preferences.CredentialExpiresAtUnixSeconds), token);
            }
            else if (loginType == LoginType.ThirdWay && command != "login.saved")
            {
                await Task.Run(() => AiLoginPreferences.RecordAccount(account), token);
            }

            password = string.Empty;
            _status = "认证成功，正在连接行情并加载工作区…";
            PublishState();
            CheckAttempt(token);
            // The quote connection starts on the thread pool and is handed to the bootstrapper,
            // which awaits it as part of entering the session.
            var quotes = Task.Run(() => _quotes.ConnectAsync());
            // The commit callback checks the attempt again before it sets `_committed`. If it
            // never runs, the window stays open and shows a connection error.
            await _product.EnterSessionAsync(token, quotes, _session.Token, () =>
            {
                CheckAttempt(token);
                _committed = true;
            });
            if (!_committed)
            {
                _error = "行情服务连接失败，请重试。";
            }
        }
        catch (OperationCanceledException)
        {
            _status = "登录已取消";
        }
        catch (Exception exception)
        {
            LogFailure("login", exception);
            _error = "登录未完成，请检查输入和网络后重试。";
        }
        finally
        {
            _loginChild = null;
            _busy = false;
            // A newer attempt may already own `_attempt`; only this attempt's own reference is
            // cleared, but its own source is always cancelled and disposed.
            if (ReferenceEquals(_attempt, attempt))
            {
                _attempt = null;
            }
            attempt.Cancel();
            attempt.Dispose();
            _operation = Task.CompletedTask;
            // Once committed, the state is no longer published to the view.
            if (!_committed)
            {
                PublishState();
            }
        }
    }

    /// <summary>
    /// Only an explicit true from the dialog counts as acceptance. CheckAttempt after the dialog
    /// turns a window close during the dialog into a cancellation rather than a refusal.
    /// </summary>
    private async Task<bool> ConfirmAgreementAsync(CancellationToken token)
    {
        if (_view.HasAcceptedAgreement)
        {
            await RecordPrivacyConsentAsync();
            return true;
        }
        var dialog = new AiLoginAgreementDialog();
        _loginChild = dialog;
        try
        {
            bool? accepted = await dialog.ShowDialog<bool?>(this);
            CheckAttempt(token);
            if (accepted != true)
            {
                return false;
            }
            _view.SetAgreementAccepted(true);
            await RecordPrivacyConsentAsync();
            return true;
        }
        finally
        {
            _loginChild = null;
        }
    }

    /// <summary>
    /// The flag is set before the await, so an overlapping call does not record consent twice.
    /// Exceptions from the caller's callback are only logged, while a failure of RecordAccepted
    /// itself propagates.
    /// </summary>
    private async Task RecordPrivacyConsentAsync()
    {
        if (_privacyConsentRecorded)
        {
            return;
        }
        _privacyConsentRecorded = true;
        await Task.Run(AiPrivacyConsent.RecordAccepted);
        try
        {
            _privacyConsented();
        }
        catch (Exception exception)
        {
            LogFailure("privacy-consent", exception);
        }
    }

    /// <summary>
    /// Maps each web command to its URL, title, source tag and dialog size; any other command
    /// throws NotSupportedException, which the login's general catch handles.
    /// </summary>
    private async Task<GalvaRiaWebLoginCallback?> OpenLoginPageAsync(string command, CancellationToken token)
    {
        (string startUrl, string title, string source, int width, int height) = command switch
        {
            "login.scan" => (HttpEndpoints.Resolve(UrlType.ScanUrl), "扫码登录", "ScanLogin", 602, 432),
            "login.wechat" => (HttpEndpoints.Resolve(UrlType.WeixinUrl), "微信登录", "WechatLogin", 620, 570),
            "login.qq" => (HttpEndpoints.Resolve(UrlType.QQUrl), "QQ登录", "QQLogin", 783, 432),
            "login.weibo" => (HttpEndpoints.Resolve(UrlType.WeiboUrl), "微博登录", "WeiboLogin", 759, 471),
            "login.register" => (GalvaRiaRegisterPageUrlHelper.BuildLoginRegisterUrl(), "注册账号", "RegisterLogin", 635, 470),
            "login.forgot" => (HttpEndpoints.Resolve(UrlType.ForgetUrl), "找回密码", "ForgetPassword", 800, 700),
            _ => throw new NotSupportedException("未知登录页面。"),
        };
        // Both are written only by the bridge handler. "new_login_success" or "free_reg_success"
        // supplies the credential, a completion event sets ready, and "register_account_ready"
        // does both.
        GalvaRiaWebLoginCallback? credential = null;
        bool ready = false;

        void HandleBridgeMessage(GalvaRiaBrowserBridgeEvent message)
        {
            if (token.IsCancellationRequested
                || message.EventName != "Login.Callback"
                || message.Payload is not GalvaRiaWebLoginCallback update)
            {
                return;
            }
            if (update.Type
                is "new_login_success"
                or "free_reg_success"
                or "register_account_ready")
            {
                credential = update;
            }
            if (update.Type is "login_uesr_reg_success_and_login"
                or "third_login_uesr_reg_success_and_login"
                or "free_reg_success_and_login"
                or "register_account_ready")
            {
                ready = true;
            }
        }

        // Only the scan page hides the minimize button and asks for native dialog window buttons.
        bool embeddedLoginSurface = command == "login.scan";
        var dialog = new GalvaRiaWindow(title, null, width, height, false, GalvaRiaWindowCloseMode.Hide, true, true, null)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowMaximizeButton = false,
            ShowMinimizeButton = !embeddedLoginSurface,
            PreferMacNativeTrafficLightsInDialog = embeddedLoginSurface,
        };
        _loginChild = dialog;
        dialog.WindowContent = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
            startUrl, title, Source: source, BridgeCallbacks: new(HandleBridgeMessage)));
        using var registration = token.Register(()
            => Dispatcher.UIThread.Post(dialog.Close));
        await dialog.ShowDialog(this);
        // Awaiting a no-op at Background priority lets UI-thread work queued ahead of it run
        // before the flags are read.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background, token);
        token.ThrowIfCancellationRequested();
        // A completion event with no credential event before it still returns null, which the
        // caller treats as a return to the login page.
        return ready ? credential : null;
    }

    /// <summary>
    /// A closed window counts as cancellation even if the token itself was never cancelled.
    /// </summary>
    private void CheckAttempt(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (_closed)
        {
            throw new OperationCanceledException(token);
        }
    }

    /// <summary>
    /// The form is enabled only when ready and not busy. An error message takes the place of the
    /// status text and is flagged as an error.
    /// </summary>
    private void PublishState()
    {
        if (!_closed)
        {
            _view.UpdateState(_ready && !_busy, _busy,
                _error ?? _status, _error is not null);
        }
    }

    /// <summary>
    /// Any mode switch discards a half-finished SMS callback pair. Re-entering SMS mode with an
    /// existing browser only runs the page's agreement refresh script.
    /// </summary>
    private void OnLoginModeChanged(object? sender, EventArgs e)
    {
        _smsCredential = null;
        _error = null;
        _status = _view.IsSmsMode ? "请输入手机号并完成短信验证" : "请输入同花顺账号和密码";
        PublishState();
        if (!_view.IsSmsMode || _closed)
        {
            return;
        }
        if (_smsBrowser is not null)
        {
            _ = _smsBrowser.ExecuteScriptAsync(
                "window.__galvariaRefreshSmsAgreement?.();");
            return;
        }
        try
        {
            // The embedded agreement reads acceptance from the view and ignores changes while busy
            // or out of SMS mode. It confirms through ConfirmSmsAgreementAsync and opens documents
            // only when no child dialog is open.
            _smsBrowser = GalvaRiaBrowserService.CreateView(new GalvaRiaBrowserOptions(
                HttpEndpoints.Resolve(UrlType.SmsloginUrl), "短信登录", Source: "SmsLogin",
                BridgeCallbacks: new(OnSmsMessage))
            {
                EmbeddedSmsAgreement = new GalvaRiaEmbeddedSmsAgreement(
                    AiLoginAgreementReader.UserAgreementUri,
                    AiLoginAgreementReader.PrivacyPolicyUri,
                    () => _view.HasAcceptedAgreement,
                    accepted =>
                    {
                        if (!_closed && _view.IsSmsMode && !_busy)
                        {
                            _view.SetAgreementAccepted(accepted);
                        }
                    },
                    ConfirmSmsAgreementAsync,
                    uri => !_closed && _view.IsSmsMode && !_busy && _loginChild is null
                        ? AiLoginAgreementReader.OpenAsync(this, uri)
                        : Task.CompletedTask),
            });
            // Stays hidden until the page reports it is prepared.
            _smsBrowser.IsVisible = false;
            _smsBrowser.PagePrepared += OnSmsPagePrepared;
            _view.SetSmsContent(_smsBrowser);
        }
        catch (Exception exception)
        {
            // `_smsBrowser` stays null after a failure, so the next switch into SMS mode tries to
            // create it again.
            LogFailure("sms-initialize", exception);
            _error = "短信页面暂不可用，请切换到同花顺账号登录。";
            PublishState();
        }
    }

    /// <summary>
    /// There is no attempt token here, so the session token is used. Every guard failure and every
    /// error gives false.
    /// </summary>
    private async Task<bool> ConfirmSmsAgreementAsync()
    {
        if (_closed || !_view.IsSmsMode || _busy || _loginChild is not null)
        {
            return false;
        }
        try
        {
            return await ConfirmAgreementAsync(_session.Token);
        }
        catch (OperationCanceledException) when (_closed)
        {
            return false;
        }
        catch (Exception exception)
        {
            LogFailure("sms-agreement", exception);
            return false;
        }
    }

    /// <summary>
    /// Tracks the settings dialog as the login child, so logins are refused while it is open.
    /// </summary>
    private async void OnSettingsRequested(object? sender, EventArgs e)
    {
        if (_closed || _busy || _loginChild is not null)
        {
            return;
        }
        try
        {
            var dialog = new LoginGeneralSettingsDialog(_view.Account);
            _loginChild = dialog;
            await dialog.ShowDialog(this);
        }
        catch (Exception exception)
        {
            LogFailure("settings", exception);
        }
        finally
        {
            _loginChild = null;
        }
    }

    /// <summary>
    /// Handles only the first PagePrepared of the current SMS browser. Showing it is deferred
    /// across two Render-priority posts and skipped if the window closed or the browser was
    /// replaced.
    /// </summary>
    private void OnSmsPagePrepared(object? sender, EventArgs e)
    {
        if (sender is not GalvaRiaBrowserView browser || browser != _smsBrowser)
        {
            return;
        }
        browser.PagePrepared -= OnSmsPagePrepared;
        Dispatcher.UIThread.Post(() => Dispatcher.UIThread.Post(() =>
        {
            if (_closed || browser != _smsBrowser)
            {
                return;
            }
            browser.IsVisible = true;
            browser.SynchronizeNativeHostLayout();
        }, DispatcherPriority.Render), DispatcherPriority.Render);
    }

    /// <summary>
    /// The SMS page sends two events. The credential from "new_login_success" is kept until the
    /// completion event, which then starts a "login.sms.complete" attempt with remember and auto
    /// login off. A completion with no stored credential is ignored.
    /// </summary>
    private void OnSmsMessage(GalvaRiaBrowserBridgeEvent message)
    {
        if (_closed || !_view.IsSmsMode || _busy
            || message.EventName != "Login.Callback"
            || message.Payload is not GalvaRiaWebLoginCallback credential)
        {
            return;
        }
        if (credential.Type == "new_login_success") _smsCredential = credential;
        if (credential.Type != "login_uesr_reg_success_and_login") return;
        var completed = _smsCredential;
        if (completed is null) return;
        _smsCredential = null;
        _ = StartLoginAsync(new LoginRequest(
            "login.sms.complete", completed.Account, completed.Password, false, false,
            completed.ExpireTimestamp));
    }

    /// <summary>
    /// `_closed` is set first so that every pending continuation and handler sees it and stops. An
    /// uncommitted session is cancelled and the bootstrapper is told the login was aborted, then
    /// handlers are detached and content released.
    /// </summary>
    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _view.ClearPassword();
        _attempt?.Cancel();
        _loginChild?.Close();
        if (!_committed)
        {
            _session.Cancel();
            _product.AbortLogin();
        }
        _view.ModeChanged -= OnLoginModeChanged;
        _view.SettingsRequested -= OnSettingsRequested;
        _view.AccountSelected -= OnAccountSelected;
        if (_smsBrowser is not null)
        {
            _smsBrowser.PagePrepared -= OnSmsPagePrepared;
        }
        WindowContent = null;
        _smsBrowser = null;
        _smsCredential = null;
    }

    /// <summary>
    /// Changes only the in-memory preferences and the error text; callers publish or reapply them.
    /// </summary>
    private void ClearUnavailableSavedCredential()
    {
        _preferences.RememberPassword = false;
        _preferences.AutoLogin = false;
        _preferences.SavedPasswordLength = 0;
        _error = "已保存的登录凭据不可用，请重新输入密码或使用短信登录。";
    }

    /// <summary>
    /// Rejects blank values and lengths above 256 for the account or 4096 for the password. The
    /// ArgumentException reaches RunLoginAsync's general catch.
    /// </summary>
    private static void ValidateCredential(string account, string password)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password)
            || account.Length > 256 || password.Length > 4096)
        {
            throw new ArgumentException("请输入有效账号和密码。");
        }
    }

    /// <summary>
    /// Logs only the stage, exception type name and stack trace, not the exception message.
    /// </summary>
    private static void LogFailure(string stage, Exception exception)
    {
        LogHelper.Quote.LogError($"[AiLogin] {stage} failed: {exception.GetType().Name}; stack={exception.StackTrace}");
    }

    /// <summary>
    /// Defaults let a command carry only the fields it needs; Expires is used by SMS completion and
    /// by third-party pages.
    /// </summary>
    private sealed record LoginRequest(
        string Command, string Account = "", string Password = "",
        bool Remember = false, bool AutoLogin = false, string Expires = "");
}
