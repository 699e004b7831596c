/*
 * Fetches a monitoring-centre token for a broker account and opens the centre's login page inside
 * the window by posting that token through a self-submitting HTML form. The constructor shows
 * placeholder text and hooks Loaded, which runs LoadAndNavigateAsync. That method asks the trade
 * caller service for the token, builds the form page with BuildAutoSubmitHtml, wraps it in a
 * base64 data URI and replaces the window content with a browser view. Any failure replaces the
 * content with a red error message through ShowError, on the UI thread.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.CompositeControl;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.AccountOverview
{
    /// <summary>
    /// 中国期货市场监控中心窗口——通过浏览器 POST 令牌并跳转。
    /// 窗口加载时自动向监控中心提交令牌并导航，无需用户手动操作。
    /// </summary>
    public sealed class CfmmcMonitorWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Account whose token is requested; the constructor rejects null, so LoadAndNavigateAsync
        /// can pass it on unchecked.
        /// </summary>
        private readonly GalvaRia.Model.BrokerAccount _account;
        /// <summary>
        /// Attached in the constructor and disposed when the window closes.
        /// </summary>
        private readonly IDisposable _controlActionTracker;
        /// <summary>
        /// Resolved from the service locator as a field initializer, so it is set before the
        /// constructor body runs.
        /// </summary>
        private readonly ITradeCallerService _tradeCallerService =
            ServiceLocator.GetService<ITradeCallerService>();

        private const string CfmmcLoginUrl = "https://investorservice.cfmmc.com/loginByKey.do";

        /// <summary>
        /// Fixed title, 800 by 680 window.
        /// </summary>
        public CfmmcMonitorWindow(GalvaRia.Model.BrokerAccount account)
            : base("中国期货市场监控中心", null, 800, 680, false)
        {
            _account = account ?? throw new ArgumentNullException(nameof(account));
            _controlActionTracker = TradeControlActionTracker.Attach(this, "账户总览");
            Closed += (_, _) => _controlActionTracker.Dispose();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            TitleAlignment = GalvaRiaWindowTitleAlignment.Left;
            var text = new FxTextBlock
            {
                Text = "正在获取监控中心令牌，请稍候...",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            text.SetForegroundKey("Brush.TextSecondary");
            // Placeholder that stays until LoadAndNavigateAsync replaces WindowContent with either
            // the browser view or an error.
            WindowContent = text;

            // The async lambda has no caller to observe exceptions; LoadAndNavigateAsync catches
            // its own.
            Loaded += async (_, _) => await LoadAndNavigateAsync();
        }

        private async Task LoadAndNavigateAsync()
        {
            try
            {
                // ConfigureAwait(true) resumes on the captured context after the token call.
                var tokenResult = await _tradeCallerService.GetCFMMCTradingAccountToken(_account).ConfigureAwait(true);
                // A null result, a nonzero ErrorNo or missing Data all count as failure; with no
                // usable ErrorMsg the generic message is shown.
                if (tokenResult is null || tokenResult.ErrorNo != 0 || tokenResult.Data is null)
                {
                    var err = tokenResult?.ErrorMsg;
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        ShowError(string.IsNullOrWhiteSpace(err) ? "获取监控中心令牌失败" : err));
                    return;
                }

                var token = tokenResult.Data;

                // 构建自动提交 POST 表单的 HTML
                var html = BuildAutoSubmitHtml(
                    action:      CfmmcLoginUrl,
                    companyID:   token.ParticipantID ?? "",
                    userid:      token.AccountID ?? "",
                    keyid:       token.KeyID.ToString(),
                    passwd:      token.Token ?? "",
                    pcompinfo:   "WH");

                // Base64 keeps characters such as # or % in the HTML from being read as URI
                // syntax.
                var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(html));
                // 使用 data: URI 让浏览器视图加载自动提交页
                var dataUri = $"data:text/html;charset=utf-8;base64,{encoded}";

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Swaps the placeholder for a browser view that loads the page; the page's
                    // onload then posts the form.
                    var browserView = GalvaRiaBrowserService.CreateView(dataUri);
                    WindowContent = browserView;
                });
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, while the user sees only its Message.
                LogHelper.Trade.LogError($"[CfmmcMonitorWindow] LoadAndNavigateAsync failed: {ex}");
                await Dispatcher.UIThread.InvokeAsync(() =>
                    ShowError("获取监控中心信息失败：" + ex.Message));
            }
        }

        // ==================================================================
        //  私有辅助
        // ==================================================================

        private static string BuildAutoSubmitHtml(
            string action,
            string companyID,
            string userid,
            string keyid,
            string passwd,
            string pcompinfo)
        {
            // HTML 属性值转义
            static string Enc(string v) =>
                v.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("<", "&lt;").Replace(">", "&gt;");

            // With $$ single braces stay literal and {{...}} are interpolation holes; each value
            // passes through Enc, which escapes & first so later entities are not escaped again,
            // e.g. a"b becomes a&quot;b.
            return $$"""
                <!DOCTYPE html>
                <html>
                <head><meta charset="utf-8"><title>中国期货市场监控中心</title></head>
                <body onload="document.getElementById('cf').submit()">
                <form id="cf" method="POST" action="{{Enc(action)}}">
                  <input type="hidden" name="companyID" value="{{Enc(companyID)}}">
                  <input type="hidden" name="userid" value="{{Enc(userid)}}">
                  <input type="hidden" name="keyid" value="{{Enc(keyid)}}">
                  <input type="hidden" name="passwd" value="{{Enc(passwd)}}">
                  <input type="hidden" name="pcompinfo" value="{{Enc(pcompinfo)}}">
                </form>
                <p style="font-family:sans-serif;color:#999;">正在跳转到监控中心，请稍候...</p>
                </body>
                </html>
                """;
        }

        /// <summary>
        /// Replaces the whole window content, so it must run on the UI thread; every caller here
        /// dispatches it with InvokeAsync.
        /// </summary>
        private void ShowError(string message)
        {
            var text = new FxTextBlock
            {
                Text = message,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Error text uses the DataRise brush key, unlike the secondary brush of the
            // placeholder.
            text.SetForegroundKey("Brush.DataRise");
            WindowContent = text;
        }
    }
}
