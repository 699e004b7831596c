/*
 * Holds the dotted callCpp method names of the online warning window, each an object prefix, a dot
 * and a method name.
 */
namespace GalvaRia.CompositeControl;

/// <summary>
/// 在线预警 Web Sandbox 与本机进程之间承载 callCpp 协议的方法名。该类型属于边缘 transport 兼容层，
/// 只用于在线预警窗口识别需要复用旧原生窗口的 WebView2 方法，不表达原生交易能力与浏览器能力的差异。
/// </summary>
internal static class GalvaRiaCloudWarnClientProtocol
{
    public const string ShowCommunityWindow = "Util.showCommunityWindow";
    public const string IsGuestAccount = "Util.isGuestAccount";
    /// <summary>
    /// The wire string can differ from the constant name, as Dlg here shows, so look up callers by
    /// the value.
    /// </summary>
    public const string ShowGuestRegisterDialog = "Util.showGuestRegisterDlg";
    public const string ShowReLoginWindow = "Util.showReLoginWindow";
    public const string ReLoginAndShowSmsLogin = "Util.ReLoginAndShowSmsLogin";
    public const string ClosePostWindow = "Util.closePostWindowRightNow";
    public const string ShowNotification = "Util.showNotification";
    public const string DeleteWarn = "Util.deleteWarn";
    public const string TriggerRecordRead = "Util.triggerRecordRead";
    public const string ShowIndicatorEditor = "Util.showIndicatorEditor";
    public const string WarningInformation = "Util.warningInformation";
    public const string GetInnerVersion = "Util.getInnerVersion";
    public const string SendOrder = "Util.sendOrder";
    /// <summary>
    /// This is the only name here under the Quote prefix; every other one uses Util.
    /// </summary>
    public const string SwitchPage = "Quote.switchPage";
}
