/*
 * A settings page that switches the authentication center between its formal and test environments
 * using two radio buttons. Checking a radio writes the choice to AuthCenterEnvironmentConfig.
 * ApplyState then reads the config back and re-syncs both radios and the hint text, so the page
 * shows what the config reports even when the write failed. A separate Footer with a close button
 * is exposed for the host to place, and clicking it raises RequestClose with true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Logging;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using System;

namespace GalvaRia.Product.LoginBox.Settings;

public sealed class AuthCenterEnvironmentSettingsControl : UserControl
{
    /// <summary>
    /// The shared group name makes the two radios mutually exclusive.
    /// </summary>
    private const string AuthCenterRadioGroupName = "login-auth-center-environment";

    private readonly FxRadioButton _formalEnvironmentRadio;
    private readonly FxRadioButton _testEnvironmentRadio;
    private readonly FxTextBlock _hintText;
    private readonly Control _footer;
    /// <summary>
    /// This is true only while ApplyState sets IsChecked, so the change handlers skip those
    /// programmatic updates instead of writing back to the config.
    /// </summary>
    private bool _isApplyingState;

    public AuthCenterEnvironmentSettingsControl()
    {
        _formalEnvironmentRadio = CreateEnvironmentRadio("认证中心正式环境", false);
        _testEnvironmentRadio = CreateEnvironmentRadio("认证中心测试环境", true);
        _hintText = CreateHintText();

        Content = BuildContent();
        // The footer is not part of Content; the host window places it in its own footer area.
        _footer = BuildFooter();
        // The initial sync runs under the guard flag, so constructing the control writes nothing
        // to the config.
        ApplyState();
    }

    public Control Footer => _footer;

    public event Action<bool>? RequestClose;

    private Control BuildContent()
    {
        var rootPanel = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        rootPanel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        rootPanel.Children.Add(LoginSettingsPageBase.CreatePageTitle("认证中心"));
        rootPanel.Children.Add(LoginSettingsPageBase.CreatePageDescription("该设置用于控制登录前认证中心使用正式环境还是测试环境，仅对内部白名单账号开放。"));

        var contentPanel = new FxStackPanel
        {
            Orientation = Orientation.Vertical
        };
        contentPanel.SetMarginMetrics(ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
        contentPanel.SetSpacingMetric(ComponentMetricKeys.GapMd);
        contentPanel.Children.Add(_formalEnvironmentRadio);
        contentPanel.Children.Add(_testEnvironmentRadio);
        contentPanel.Children.Add(_hintText);

        rootPanel.Children.Add(contentPanel);
        return rootPanel;
    }

    private Control BuildFooter()
    {
        var footerPanel = LoginSettingsPageBase.CreateFooterPanel();

        var closeButton = new FxButton
        {
            Content = "关闭",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Width = 80,
            Height = 32
        };
        // The close button always passes true; the host decides what that value means.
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
            Size = GalvaRiaControlSize.Small,
            VerticalAlignment = VerticalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        radio.SetForegroundKey("Brush.TextPrimary");
        radio.SetFontSizeKey(FontKeys.Small);
        radio.IsCheckedChanged += (_, _) =>
        {
            // IsCheckedChanged fires both for the radio being unchecked and for the one being
            // checked. Acting only on IsChecked == true means one click causes exactly one write.
            if (_isApplyingState || radio.IsChecked != true)
            {
                return;
            }

            try
            {
                AuthCenterEnvironmentConfig.SetTestEnvironmentEnabled(isTestEnvironment);
            }
            catch (Exception exception)
            {
                // A failed write is only logged, and the user sees no message.
                LogHelper.Quote.LogError($"[AuthCenterEnvironmentSettingsControl] Update auth-center environment failed: {exception}");
            }

            // Re-reading the config makes the radios and hint reflect the stored value, whether
            // the write succeeded or not.
            ApplyState();
        };
        return radio;
    }

    private static FxTextBlock CreateHintText()
    {
        var hintText = new FxTextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        hintText.SetFontSizeKey(FontKeys.Smaller);
        hintText.SetForegroundKey("Brush.TextTertiary");
        return hintText;
    }

    private void ApplyState()
    {
        // The finally block clears the flag even if reading the config throws, so later clicks are
        // not silently ignored.
        _isApplyingState = true;
        try
        {
            var isTestEnvironment = AuthCenterEnvironmentConfig.IsTestEnvironmentEnabled();
            _formalEnvironmentRadio.IsChecked = !isTestEnvironment;
            _testEnvironmentRadio.IsChecked = isTestEnvironment;
            _hintText.Text = isTestEnvironment
                ? "当前已切换到认证中心测试环境，新的登录请求会直接按测试环境签名策略执行。"
                : "当前使用认证中心正式环境；任何配置异常也会自动回退到正式环境，保证用户可登录。";
        }
        finally
        {
            _isApplyingState = false;
        }
    }
}
