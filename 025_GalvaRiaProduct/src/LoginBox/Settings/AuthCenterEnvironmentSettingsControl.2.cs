/*
 * Shows a page for choosing between the formal and test auth-center environments, plus a separate
 * footer that the host places on its own. The two radio buttons share one group, and checking
 * either one writes the choice through AuthCenterEnvironmentConfig. ApplyState then re-reads that
 * config and sets both radios and the hint text from it. While ApplyState runs, the
 * _isApplyingState flag keeps those programmatic changes from being written back. The footer's
 * close button raises RequestClose(true).
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox.Settings;

/// <summary>
/// 认证中心环境设置页，仅在当前登录账号具备内部权限时展示。
/// </summary>
public sealed class AuthCenterEnvironmentSettingsControl : UserControl
{
    /// <summary>
    /// Both radios use this group name, so checking one unchecks the other.
    /// </summary>
    private const string AuthCenterRadioGroupName = "login-auth-center-environment";
    private readonly FxRadioButton _formalEnvironmentRadio;
    private readonly FxRadioButton _testEnvironmentRadio;
    private readonly FxTextBlock _hintText;
    private readonly Control _footer;
    /// <summary>
    /// True only while ApplyState is setting the radios, so the IsCheckedChanged handlers ignore
    /// changes made by code.
    /// </summary>
    private bool _isApplyingState;

    /// <summary>
    /// 初始化认证中心环境设置页。
    /// </summary>
    public AuthCenterEnvironmentSettingsControl()
    {
        // The radios and hint text must exist before BuildContent runs, because BuildContent adds
        // these fields to the layout.
        _formalEnvironmentRadio = CreateEnvironmentRadio("认证中心正式环境", false);
        _testEnvironmentRadio = CreateEnvironmentRadio("认证中心测试环境", true);
        _hintText = CreateHintText();
        Content = BuildContent();
        _footer = BuildFooter();
        // Runs last, once every field is assigned, so the page opens showing the stored
        // environment; the guard stops this first sync from writing to the config.
        ApplyState();
    }

    /// <summary>
    /// 页面底栏。
    /// </summary>
    public Control Footer => _footer;

    /// <summary>
    /// 请求关闭父窗口。
    /// </summary>
    public event Action<bool>? RequestClose;

    private Control BuildContent()
    {
        var panel = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
        };
        panel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        panel.Children.Add(LoginSettingsPageBase.CreatePageTitle("认证中心"));
        panel.Children.Add(LoginSettingsPageBase.CreatePageDescription("该设置用于控制登录前认证中心使用正式环境还是测试环境，仅对内部白名单账号开放。"));

        var options = new FxStackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Vertical,
        };
        options.SetMarginMetrics(
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginMd,
            ComponentMetricKeys.MarginNone,
            ComponentMetricKeys.MarginNone);
        options.SetSpacingMetric(ComponentMetricKeys.GapMd);
        options.Children.Add(_formalEnvironmentRadio);
        options.Children.Add(_testEnvironmentRadio);
        options.Children.Add(_hintText);
        panel.Children.Add(options);
        return panel;
    }

    private Control BuildFooter()
    {
        var footerPanel = LoginSettingsPageBase.CreateFooterPanel();
        var closeButton = new FxButton
        {
            Content = "关闭",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            Width = 80,
            Height = 32,
        };
        // The page always asks to close with true.
        closeButton.Click += (_, _) => RequestClose?.Invoke(true);
        footerPanel.Children.Add(closeButton);
        return footerPanel;
    }

    private FxRadioButton CreateEnvironmentRadio(string text, bool isTestEnvironment)
    {
        var radio = new FxRadioButton
        {
            Content = text,
            GroupName = AuthCenterRadioGroupName,
            Size = GalvaRiaControlSize.Smaller,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand),
        };
        radio.SetForegroundKey("Brush.TextPrimary");
        radio.SetFontSizeKey(FontKeys.Small);
        radio.IsCheckedChanged += (_, _) =>
        {
            // A click raises this event on both radios, once for the one turning on and once for
            // the one turning off. Only the one turning on proceeds, so the config is written once
            // per change.
            if (_isApplyingState || radio.IsChecked != true)
                return;

            // A failed write is logged and not rethrown. The ApplyState call below then shows
            // whatever the config reports. For example, if choosing test throws and
            // IsTestEnvironmentEnabled still returns false, the formal radio is checked again.
            try
            {
                AuthCenterEnvironmentConfig.SetTestEnvironmentEnabled(isTestEnvironment);
            }
            catch (Exception exception)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError($"[AuthCenterEnvironmentSettingsControl] Update auth-center environment failed: {exception}");
            }

            ApplyState();
        };

        return radio;
    }

    private static FxTextBlock CreateHintText()
    {
        var hintText = new FxTextBlock
        {
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        };
        hintText.SetFontSizeKey(FontKeys.Smaller);
        hintText.SetForegroundKey("Brush.TextTertiary");
        return hintText;
    }

    private void ApplyState()
    {
        _isApplyingState = true;
        try
        {
            // Both radios and the hint read this one value, so they cannot disagree.
            var isTestEnvironment = AuthCenterEnvironmentConfig.IsTestEnvironmentEnabled();
            _formalEnvironmentRadio.IsChecked = !isTestEnvironment;
            _testEnvironmentRadio.IsChecked = isTestEnvironment;
            _hintText.Text = isTestEnvironment
                ? "当前已切换到认证中心测试环境，新的登录请求会直接按测试环境签名策略执行。"
                : "当前使用认证中心正式环境；任何配置异常也会自动回退到正式环境，保证用户可登录。";
        }
        finally
        {
            // Cleared in finally, so an exception from the config read cannot leave the handlers
            // permanently muted.
            _isApplyingState = false;
        }
    }
}
