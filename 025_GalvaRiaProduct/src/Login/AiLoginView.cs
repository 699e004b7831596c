/*
 * Drives a login form in code-behind. It reads the account, password and two option boxes, fills
 * an account-history drop-down from stored preferences, switches between the account form and a
 * hosted SMS form, and greys out controls while a login is busy. Two flags work together.
 * `_useSaved` says a stored credential stands in for the empty password box.
 * `_applyingPreferences` stays set while `ApplyPreferences` writes the controls, so the change
 * handlers ignore those writes. Outside that window, any user edit that conflicts with the stored
 * credential calls `ClearSaved`.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.CompositeControl;
using GalvaRia.UI;

namespace GalvaRia.Product.Login;

/// <summary>登录视图：职责为账号密码输入、渠道按钮展示、模式切换和状态反馈。</summary>
public sealed partial class AiLoginView : UserControl
{
    /// <summary>
    /// Set only by `ApplyPreferences`. `ClearSaved` resets it when the account is edited, a
    /// non-empty password is typed, Remember is unchecked or `ClearPassword` runs.
    /// </summary>
    private bool _useSaved;
    /// <summary>
    /// True only inside the try block of `ApplyPreferences`. The finally block always resets it.
    /// </summary>
    private bool _applyingPreferences;
    /// <summary>
    /// Built on the first `ApplyPreferences` call and reused after that. Until then
    /// `OnAccountHistoryClick` does nothing.
    /// </summary>
    private FxContextMenu? _accountHistoryMenu;

    /// <summary>历史账号被用户选中。</summary>
    public event Action<string>? AccountSelected;

    /// <summary>用户在账号登录和短信登录之间切换时触发。</summary>
    public event EventHandler? ModeChanged;

    /// <summary>用户请求打开设置界面时触发。</summary>
    public event EventHandler? SettingsRequested;

    /// <summary>当前是否处于短信登录模式。</summary>
    public bool IsSmsMode
    {
        get;
        private set;
    }

    /// <summary>当前输入的账号，去除首尾空白。</summary>
    public string Account => AccountInput.Text?.Trim() ?? string.Empty;

    /// <summary>当前输入的密码，未输入时返回空字符串。</summary>
    public string Password => PasswordInput.Text ?? string.Empty;

    /// <summary>是否请求保存本次密码。</summary>
    public bool RememberPassword => RememberInput.IsChecked == true;

    /// <summary>是否请求启动时自动登录。</summary>
    public bool AutoLogin => AutoLoginInput.IsChecked == true;

    /// <summary>当前提交是否应使用已加载的本地保存凭据。</summary>
    public bool UseSavedCredential => _useSaved && Password.Length == 0;

    internal bool HasAcceptedAgreement => AgreementInput.IsChecked == true;

    /// <summary>启动时自动登录是否待执行：已勾选自动登录、已加载保存凭据且已同意协议。</summary>
    public bool AutomaticLoginPending => AutoLogin && UseSavedCredential && HasAcceptedAgreement;

    /// <summary>初始化视图状态，并建立账号和密码输入后的清除已保存密码规则。</summary>
    public AiLoginView()
    {
        InitializeComponent();
        ApplyLoginVisualOwnership();
        AsciiPasswordInputBehavior.SetIsEnabled(PasswordInput, true);
        PasswordInput.RevealPassword = false;
        UpdateRevealVisual();
        // Outside `ApplyPreferences`, any change to the account text discards the saved credential
        // and restores the normal password prompt.
        AccountInput.TextChanging += (_, _) =>
        {
            if (!_applyingPreferences)
            {
                ClearSaved(this);
            }
        };
        // The saved credential is dropped only while `Password` reads non-empty, so emptying the
        // box alone keeps it.
        PasswordInput.TextChanging += (_, _) =>
        {
            if (!_applyingPreferences && Password.Length > 0)
            {
                ClearSaved(this);
            }
        };
    }

    /// <summary>
    /// Makes the theme style own the look of the inputs and text blocks. For provider and
    /// login-link buttons it also keeps the size, padding, corner and font values listed below.
    /// </summary>
    private void ApplyLoginVisualOwnership()
    {
        FxComponentThemeBinder.SetStyleOwnsVisual(AccountInput, true);
        FxComponentThemeBinder.SetStyleOwnsVisual(PasswordInput, true);
        FxComponentThemeBinder.SetStyleOwnsVisual(RememberInput, true);
        FxComponentThemeBinder.SetStyleOwnsVisual(AutoLoginInput, true);
        FxComponentThemeBinder.SetStyleOwnsVisual(AgreementInput, true);

        // The logical tree is walked once, right after `InitializeComponent`, so only text blocks
        // that exist at that moment are marked.
        foreach (FxTextBlock text in this.GetLogicalDescendants().OfType<FxTextBlock>())
        {
            FxComponentThemeBinder.SetStyleOwnsVisual(text, true);
        }

        var accountControlProperties = new AvaloniaProperty[]
        {
            Layoutable.WidthProperty,
            Layoutable.HeightProperty,
            Layoutable.MinWidthProperty,
            Layoutable.MinHeightProperty,
            TemplatedControl.PaddingProperty,
            TemplatedControl.CornerRadiusProperty,
            TemplatedControl.FontSizeProperty
        };
        // Only buttons carrying the "provider" or "login-link" class are matched.
        foreach (FxButton button in this.GetLogicalDescendants().OfType<FxButton>().Where(
            static button => button.Classes.Contains("provider") || button.Classes.Contains("login-link")))
        {
            FxComponentThemeBinder.SetStyleOwnsVisual(button, true);
            foreach (var property in accountControlProperties)
            {
                FxComponentThemeBinder.PreserveComponentProperty(button, property);
            }
        }
    }

    /// <summary>应用本地偏好，并在已保存凭据时显示固定数量的圆点。</summary>
    public void ApplyPreferences(AiLoginPreferences preferences)
    {
        // Closes the menu if it is open before its items are rebuilt below.
        _accountHistoryMenu?.Close();
        if (_accountHistoryMenu == null)
        {
            _accountHistoryMenu = new FxContextMenu { Placement = PlacementMode.Bottom };
            FxComponentThemeBinder.SetStyleOwnsVisual(_accountHistoryMenu, true);
            _accountHistoryMenu.Classes.Add("ai-login-account-history");
            _accountHistoryMenu.Styles.Add((Styles)this.FindResource("AiLogin.AccountHistoryStyles")!);
            // Once the menu sits inside a Popup, the popup is switched to the overlay layer.
            _accountHistoryMenu.AttachedToLogicalTree += static (sender, _) =>
            {
                if (sender is ContextMenu menu && menu.Parent is Popup popup)
                {
                    popup.ShouldUseOverlayLayer = true;
                }
            };
            AccountInput.ContextMenu = _accountHistoryMenu;
        }
        // Items are rebuilt on every call. Each click handler captures its own account string and
        // raises `AccountSelected` with it.
        _accountHistoryMenu.Items.Clear();
        foreach (string account in preferences.GetAccounts())
        {
            var item = new FxMenuItem { Header = account };
            FxComponentThemeBinder.SetStyleOwnsVisual(item, true);
            item.Classes.Add("ai-login-history-item");
            item.Click += (_, _) => AccountSelected?.Invoke(account);
            _accountHistoryMenu.Items.Add(item);
        }
        // With no stored accounts, the history button stays hidden.
        AccountHistoryButton.IsVisible = _accountHistoryMenu.Items.Count > 0;
        _applyingPreferences = true;
        try
        {
            PasswordInput.RevealPassword = false;
            UpdateRevealVisual();
            AccountInput.Text = preferences.Account;
            PasswordInput.Text = string.Empty;
            // SMS login forces both Remember and AutoLogin off, whatever was stored.
            RememberInput.IsChecked = preferences.RememberPassword && !preferences.IsSmsLogin;
            AutoLoginInput.IsChecked = preferences.AutoLogin && !preferences.IsSmsLogin;
            // A stored credential is used only when Remember was stored as true, and then either
            // SMS, third-party, or a saved length from 1 to 4096. For example, Remember true with
            // length 8 gives a placeholder of 8 password characters. Length 0 or 5000 falls back
            // to the plain prompt.
            _useSaved = preferences.RememberPassword &&
                        (preferences.IsSmsLogin || preferences.IsThirdPartyLogin ||
                         (preferences.SavedPasswordLength is > 0 and <= 4096));
            // 圆点只表达密码长度。
            PasswordInput.PlaceholderText = _useSaved
                ? preferences.IsSmsLogin ? "已保存短信免验证凭据" : preferences.IsThirdPartyLogin ? "已保存扫码登录凭据" : new string(PasswordInput.PasswordChar, preferences.SavedPasswordLength)
                : "请输入密码";
        }
        finally
        {
            // Reset in finally so a throwing setter cannot leave the change handlers muted.
            _applyingPreferences = false;
        }
    }

    /// <summary>
    /// Sizes the menu to at least the account box width, then opens it against that box.
    /// </summary>
    private void OnAccountHistoryClick(object? sender, RoutedEventArgs e)
    {
        if (_accountHistoryMenu == null)
        {
            return;
        }
        _accountHistoryMenu.MinWidth = AccountInput.Bounds.Width;
        _accountHistoryMenu.Open(AccountInput);
    }

    /// <summary>清空密码输入框和密码可见性。</summary>
    public void ClearPassword()
    {
        // `ClearSaved` runs first, so the emptied text shows the plain prompt and
        // `UseSavedCredential` becomes false.
        ClearSaved(this);
        PasswordInput.Text = string.Empty;
        PasswordInput.RevealPassword = false;
        UpdateRevealVisual();
    }

    /// <summary>更新登录按钮、状态文本和第三方登录按钮的可用性。</summary>
    public void UpdateState(bool enabled, bool busy, string message, bool isError)
    {
        // While busy, the button shows its loading state with no text, and the password is hidden
        // again.
        LoginButton.IsLoading = busy;
        LoginButton.Content = busy ? null : "登录";
        if (busy)
        {
            PasswordInput.RevealPassword = false;
            UpdateRevealVisual();
        }
        // `enabled` and `busy` are independent: a caller may pass busy with enabled true.
        AccountForm.IsEnabled = enabled;
        AgreementRow.IsEnabled = enabled;
        SmsHost.IsEnabled = enabled;
        Providers.IsEnabled = enabled;
        SmsTab.IsEnabled = enabled;
        AccountTab.IsEnabled = enabled;
        SettingsButton.IsEnabled = enabled;
        StatusText.Text = message;
        // The message is shown only for errors and never while busy. The brush is still picked
        // from the error or muted resource either way.
        StatusText.IsVisible = isError && !busy;
        StatusText.Foreground = (IBrush)this.FindResource(isError ? "AiLogin.Error" : "AiLogin.Muted")!;
    }

    /// <summary>把短信登录视图内容放入切换容器。</summary>
    public void SetSmsContent(Control content) => SmsHost.Child = content;

    internal void SetAgreementAccepted(bool accepted) =>
        AgreementInput.IsChecked = accepted;

    /// <summary>按本地记录的隐私同意状态设置协议勾选。</summary>
    public void SetPrivacyConsent(bool accepted) => SetAgreementAccepted(accepted);

    /// <summary>切换账号登录和短信登录，并通知控制器刷新字段校验。</summary>
    public void SetSmsMode(bool sms)
    {
        // The account tab is visible only in SMS mode, as the way back through
        // `OnAccountTabClick`. The SMS tab's visibility is not changed here.
        IsSmsMode = sms;
        AccountForm.IsVisible = !sms;
        AgreementRow.IsVisible = !sms;
        SmsForm.IsVisible = sms;
        AccountTab.IsVisible = sms;
        ModeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Resets both the flag and the placeholder so the dots or saved-credential text no longer
    /// suggest a stored password.
    /// </summary>
    private static void ClearSaved(AiLoginView view)
    {
        view._useSaved = false;
        view.PasswordInput.PlaceholderText = "请输入密码";
    }

    private void OnAgreementLinkClick(object? sender, RoutedEventArgs e) =>
        AiLoginAgreementReader.OnLinkClick(sender, e);

    private void OnAccountTabClick(object? sender, RoutedEventArgs e) => SetSmsMode(false);

    private void OnSettingsClick(object? sender, RoutedEventArgs e) => SettingsRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Left-button presses on the title area start a window drag, but only when the top level is a
    /// Window.
    /// </summary>
    private void OnTitleDragPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed &&
            TopLevel.GetTopLevel(this) is Window window)
        {
            window.BeginMoveDrag(e);
        }
    }

    private void OnRevealClick(object? sender, RoutedEventArgs e)
    {
        // While a stored credential is in use there is no plain text to show, so toggling is
        // ignored.
        if (_useSaved)
        {
            return; // 已加载的密码没有明文，不清空圆点占位符。
        }
        PasswordInput.RevealPassword = !PasswordInput.RevealPassword;
        UpdateRevealVisual();
    }

    private void UpdateRevealVisual()
    {
        bool revealed = PasswordInput.RevealPassword;
        RevealButton.IconKey = revealed ? IconKeys.CommonVisibilityOn : IconKeys.CommonVisibilityOff;
        ToolTip.SetTip(RevealButton, revealed ? "隐藏密码" : "显示密码");
    }

    /// <summary>
    /// Unchecking Remember by the user also unchecks AutoLogin and drops the saved credential.
    /// Checking it, or changes made during `ApplyPreferences`, fall through with no effect.
    /// </summary>
    private void OnRememberChanged(object? sender, RoutedEventArgs e)
    {
        if (_applyingPreferences || RememberPassword)
        {
            return; // 加载保存偏好时不改写 AutoLogin。
        }
        AutoLoginInput.IsChecked = false;
        ClearSaved(this);
    }

    /// <summary>
    /// Checking AutoLogin forces Remember on. Together with `OnRememberChanged`, user actions can
    /// never leave AutoLogin checked with Remember unchecked.
    /// </summary>
    private void OnAutoLoginChanged(object? sender, RoutedEventArgs e)
    {
        if (!_applyingPreferences && AutoLogin)
        {
            RememberInput.IsChecked = true;
        }
    }
}
