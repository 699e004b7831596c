/*
 * Hosts a risk-verification web page inside a resizable window. The constructor checks the URL,
 * sets the window chrome and fills the window with either an embedded browser view or a plain
 * notice. When the page reports the "RiskVerification.Completed" bridge event, the dialog closes
 * with a true result; every other bridge event is ignored.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.CompositeControl;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox;

/// <summary>
/// 登录风险认证弹窗，正式接口返回 risk_url 后在这里承载认证页
/// </summary>
internal sealed class LoginRiskVerificationDialog : GalvaRiaWindow
{
    private const double DialogWidth = 480;
    private const double DialogHeight = 450;
    private const string RiskWindowTitle = "汇金通-手机认证";

    public LoginRiskVerificationDialog(string riskUrl)
        : base(RiskWindowTitle, null, DialogWidth, DialogHeight)
    {
        // Throws on null, empty or whitespace-only URLs before any content is built.
        ArgumentException.ThrowIfNullOrWhiteSpace(riskUrl);

        MinWidth = DialogWidth;
        MinHeight = DialogHeight;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
        ShowMinimizeButton = true;
        ShowMaximizeButton = true;
        ShowCloseButton = true;
        WindowContent = BuildBrowserContent(riskUrl);
    }

    private Control BuildBrowserContent(string riskUrl)
    {
        // Without a browser engine the window still opens and shows a centered notice. No bridge
        // callback is registered in that case, so nothing closes the dialog with true.
        if (!GalvaRiaBrowserService.IsAvailable)
        {
            return new FxTextBlock
            {
                Text = "当前环境暂不支持手机认证页。",
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 420,
                TextAlignment = TextAlignment.Center,
            };
        }

        // The bridge callback passed here is the only way the embedded page reports back to this
        // dialog.
        var options = new GalvaRiaBrowserOptions(
            riskUrl,
            RiskWindowTitle,
            "LoginBox",
            "RiskVerification",
            0,
            0,
            0,
            0,
            GalvaRiaBrowserSurfaceStyle.Default,
            GalvaRiaDiscoverySkinMode.Auto,
            GalvaRiaWebBridgeMode.None,
            BridgeCallbacks: new GalvaRiaBrowserBridgeCallbacks(OnBrowserBridgeEvent));


        return GalvaRiaBrowserService.CreateView(options);
    }

    private void OnBrowserBridgeEvent(GalvaRiaBrowserBridgeEvent bridgeEvent)
    {
        // The match is ordinal and case-sensitive. Close(true) hands true back as the dialog
        // result.
        if (!string.Equals(bridgeEvent.EventName, "RiskVerification.Completed", StringComparison.Ordinal))
            return;

        Close(true);
    }
}
