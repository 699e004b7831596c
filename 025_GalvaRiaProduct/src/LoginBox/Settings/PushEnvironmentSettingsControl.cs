/*
 * Builds an internal settings page that reads and switches the push environment, either for the
 * HDP daemon or for business GMS depending on the hdp flag. The initial read on attach, each
 * button click and each selection change all go through RunAsync. RunAsync allows one operation at
 * a time, disables the page's editors, applies a 20-second timeout and reports failures in the
 * status text. Read and apply methods get a snapshot from a located service and pass it to ShowHdp
 * or ShowGms, which record the confirmed selection and write the status. After each selection
 * change the combo box is reset to that confirmed selection, so a failed switch reverts the
 * choice.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.Gms;
using GalvaRia.Model.Gms;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Logging;
using AvaloniaControl = Avalonia.Controls.Control;

namespace GalvaRia.Product.LoginBox.Settings;

/// <summary>Shared internal-only Push environment page for HDP/GMS and business GMS.</summary>
internal sealed class PushEnvironmentSettingsControl : UserControl
{
    /// <summary>
    /// Checked at construction and again before every operation; if it is false at construction the
    /// page gets no content at all.
    /// </summary>
    private readonly Func<bool> _canAccess;
    private readonly FxComboBox _hdpEnvironment;
    private readonly FxComboBox _gmsEnvironment;
    private readonly FxTextBox _domain;
    private readonly FxTextBox _port;
    private readonly FxTextBox _query;
    private readonly FxTextBox _cache;
    private readonly FxTextBlock _hdpStatus;
    private readonly FxTextBlock _gmsStatus;
    /// <summary>
    /// Controls disabled while an operation runs: for HDP the selector and four text boxes, for GMS
    /// only the selector, plus every button made by Button.
    /// </summary>
    private readonly List<AvaloniaControl> _editors;
    /// <summary>
    /// Non-null while an operation is in progress, which makes it the single-operation lock checked
    /// by RunAsync.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set on attach and cleared on detach; operations start, and failure messages are written,
    /// only while it is true.
    /// </summary>
    private bool _attached;
    /// <summary>
    /// True while the page sets SelectedIndex itself, so the SelectionChanged handler can ignore
    /// those changes.
    /// </summary>
    private bool _updatingSelection;
    /// <summary>
    /// Index backed by the last service snapshot, 1 for test and 0 for production; user selections
    /// fall back to it.
    /// </summary>
    private int _confirmedHdpSelection;
    private int _confirmedGmsSelection;

    public PushEnvironmentSettingsControl(Func<bool> canAccess, bool hdp)
    {
        _hdpEnvironment = new FxComboBox { ItemsSource = new[] { "正式", "测试" }, SelectedIndex = 0 };
        _gmsEnvironment = new FxComboBox { ItemsSource = new[] { "正式", "测试" }, SelectedIndex = 0 };
        _domain = LoginSettingsPageBase.CreateInputBox("测试 GMS 域名或 IP");
        _port = LoginSettingsPageBase.CreateInputBox("测试 GMS 端口");
        _query = LoginSettingsPageBase.CreateInputBox("留空使用 testm 默认查询地址");
        _cache = LoginSettingsPageBase.CreateInputBox("留空使用 testm 默认缓存查询地址");
        _hdpStatus = LoginSettingsPageBase.CreatePageDescription("尚未读取 HDP 环境。");
        _gmsStatus = LoginSettingsPageBase.CreatePageDescription("尚未读取业务 GMS 环境。");
        _editors = [];
        _canAccess = canAccess;
        AutomationProperties.SetAutomationId(this, hdp ? "LoginHdpEnvironmentSettings" : "LoginBusinessGmsEnvironmentSettings");
        // Without access the control keeps only its automation id: no content, no handlers and no
        // initial read.
        if (!_canAccess()) return;
        _domain.Text = "10.217.0.107";
        _port.Text = (80).ToString(CultureInfo.InvariantCulture);

        var content = LoginSettingsPageBase.CreateVerticalGroup();
        content.Children.Add(LoginSettingsPageBase.CreatePageTitle(hdp ? "HDP 守护进程" : "业务 GMS"));
        content.Children.Add(LoginSettingsPageBase.CreatePageDescription(hdp ? "切换指令守护进程的 GMS 与 HTTP 环境，不影响业务 GMS、登录认证、行情或交易。" : "切换客户端业务推送环境，不影响 HDP 守护进程、登录认证、行情或交易。"));
        // Only the shown page's editors are listed; the other selector is styled below but never
        // placed on the page.
        _editors.AddRange(hdp ? new AvaloniaControl[] { _hdpEnvironment, _domain, _port, _query, _cache } : new AvaloniaControl[] { _gmsEnvironment });
        foreach (FxComboBox selector in new[] { _hdpEnvironment, _gmsEnvironment })
        {
            selector.Variant = FxComboBoxVariant.PrimaryMedium; selector.Width = 140;
            selector.MinHeight = selector.MaxHeight = selector.Height = 32; selector.HorizontalAlignment = HorizontalAlignment.Left;
        }
        AutomationProperties.SetAutomationId(_hdpEnvironment, "HdpEnvironment");
        AutomationProperties.SetAutomationId(_gmsEnvironment, "BusinessGmsEnvironment");
        AutomationProperties.SetAutomationId(_domain, "HdpTestDomain");
        AutomationProperties.SetAutomationId(_port, "HdpTestPort");

        if (hdp)
            content.Children.Add(LoginSettingsPageBase.CreateSection("连接环境", new AvaloniaControl[]
            {
                LoginSettingsPageBase.BuildLabeledRow("环境", _hdpEnvironment), LoginSettingsPageBase.BuildLabeledRow("测试域名", _domain),
                LoginSettingsPageBase.BuildLabeledRow("测试端口", _port), LoginSettingsPageBase.BuildLabeledRow("HTTP 查询", _query),
                LoginSettingsPageBase.BuildLabeledRow("HTTP 缓存", _cache),
                LoginSettingsPageBase.CreatePageDescription("选择环境立即切换。测试地址请先填写；未完成任务会阻止切换。当前仅支持 macOS。"), _hdpStatus,
                Actions(Button("读取环境", ReadHdpAsync, _hdpStatus))
            }));
        else
            content.Children.Add(LoginSettingsPageBase.CreateSection("连接环境", new AvaloniaControl[]
            {
                LoginSettingsPageBase.BuildLabeledRow("环境", _gmsEnvironment),
                LoginSettingsPageBase.CreatePageDescription("选择环境立即保存。未登录时登录后生效；有有效登录票据时立即重连。"), _gmsStatus,
                Actions(Button("读取环境", ReadGmsAsync, _gmsStatus))
            }));
        var scroll = new FxScrollViewer { Content = content, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled, ShowScrollBarsOnPointerOver = false, MinHeight = 0, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        ScrollViewerExtension.SetBackgroundKey(scroll, "Brush.Transparent");
        Content = scroll;

        // Bound after SelectedIndex was already set to 0, and _attached is still false, so
        // construction never triggers an apply.
        if (hdp)
            BindEnvironmentSelection(_hdpEnvironment, ApplyHdpAsync, _hdpStatus, () => _confirmedHdpSelection);
        else
            BindEnvironmentSelection(_gmsEnvironment, ApplyGmsAsync, _gmsStatus, () => _confirmedGmsSelection);
        // The read runs on every attach; if an earlier operation is still running, RunAsync
        // returns without reading.
        AttachedToVisualTree += async (_, _) =>
        {
            try
            {
                _attached = true;
                await RunAsync(hdp ? ReadHdpAsync : ReadGmsAsync, hdp ? _hdpStatus : _gmsStatus);
            }
            catch (Exception ex) { LogHelper.Quote.LogError($"[PushEnvironment] initialization: {ex.GetType().Name}"); }
        };
        // Cancelling makes the running action throw at its next token check; RunAsync then leaves
        // the status text alone because _attached is false.
        DetachedFromVisualTree += (_, _) => { _attached = false; _operation?.Cancel(); };
    }

    private static FxStackPanel Actions(params AvaloniaControl[] controls)
    {
        var panel = LoginSettingsPageBase.CreateFooterPanel(); foreach (var control in controls) panel.Children.Add(control); return panel;
    }

    /// <summary>
    /// Each button is registered as an editor so it is greyed out while any operation runs.
    /// </summary>
    private FxButton Button(string title, Func<CancellationToken, Task> action, FxTextBlock status)
    {
        var button = new FxButton { Content = title, Variant = GalvaRiaButtonVariant.Secondary, Width = 80, Height = 32 };
        button.Click += async (_, _) => { try { await RunAsync(action, status); } catch (Exception ex) { LogHelper.Quote.LogError($"[PushEnvironment] operation: {ex.GetType().Name}"); } };
        _editors.Add(button);
        return button;
    }

    /// <summary>Apply only genuine selection changes and restore the confirmed state on failure.</summary>
    private void BindEnvironmentSelection(FxComboBox selector, Func<CancellationToken, Task> apply, FxTextBlock status, Func<int> confirmedSelection)
    {
        selector.SelectionChanged += async (_, _) =>
        {
            // Skips changes made through SetSelection, changes before attach, and a cleared
            // selection (index -1).
            if (_updatingSelection || !_attached || selector.SelectedIndex < 0) return;
            try { await RunAsync(apply, status); }
            catch (Exception ex) { LogHelper.Quote.LogError($"[PushEnvironment] selection: {ex.GetType().Name}"); }
            finally { SetSelection(selector, confirmedSelection()); }
        };
    }

    private void SetSelection(FxComboBox selector, int index)
    {
        // The finally clears the flag even if the assignment throws; otherwise every later user
        // selection would be ignored.
        _updatingSelection = true;
        try { selector.SelectedIndex = index; }
        finally { _updatingSelection = false; }
    }

    private async Task RunAsync(Func<CancellationToken, Task> action, FxTextBlock status)
    {
        // A request made while another runs is dropped, not queued.
        if (_operation != null || !_attached) return;
        if (!_canAccess()) { status.Text = "仅内部白名单账号可以操作推送环境。"; return; }
        // The token fires after 20 seconds or when Detached cancels _operation; the source is
        // disposed when the method ends.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        _operation = cts;
        foreach (var editor in _editors) editor.IsEnabled = false;
        try { await action(cts.Token); }
        catch (OperationCanceledException) { if (_attached) status.Text = "操作取消或超时；请重新读取确认实际配置。"; }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"[PushEnvironment] {ex.GetType().Name}");
            if (_attached) status.Text = $"操作失败：{ex.Message}；请重新读取确认实际配置。";
        }
        finally { cts.Cancel(); _operation = null; foreach (var editor in _editors) editor.IsEnabled = true; }
    }

    private async Task ReadHdpAsync(CancellationToken token)
    {
        var service = ServiceLocator.GetService<IHdpDaemonEnvironmentService>();
        var snapshot = await service.GetEnvironmentAsync(token);
        // A snapshot that arrives after timeout or detach is dropped here instead of overwriting
        // the page.
        token.ThrowIfCancellationRequested();
        ShowHdp(snapshot, false);
    }

    private async Task ApplyHdpAsync(CancellationToken token)
    {
        // Index 1 means test mode. Null text becomes empty and every field is trimmed, so blank
        // query and cache boxes are sent as empty strings.
        var environment = new HdpDaemonEnvironment(_hdpEnvironment.SelectedIndex == 1, (_domain.Text ?? string.Empty).Trim(), (_port.Text ?? string.Empty).Trim(), (_query.Text ?? string.Empty).Trim(), (_cache.Text ?? string.Empty).Trim());
        var service = ServiceLocator.GetService<IHdpDaemonEnvironmentService>();
        var snapshot = await service.SetEnvironmentAsync(environment, token);
        token.ThrowIfCancellationRequested();
        ShowHdp(snapshot, true);
    }

    private void ShowHdp(HdpDaemonEnvironmentSnapshot snapshot, bool applied)
    {
        // TestMode is compared with true, so both null and false count as production (index 0).
        _confirmedHdpSelection = snapshot.Configuration.TestMode == true ? 1 : 0; SetSelection(_hdpEnvironment, _confirmedHdpSelection);
        // An empty domain or port in the snapshot keeps the current text, while query and cache
        // are always overwritten.
        if (!string.IsNullOrEmpty(snapshot.Configuration.Domain)) _domain.Text = snapshot.Configuration.Domain;
        if (!string.IsNullOrEmpty(snapshot.Configuration.Port)) _port.Text = snapshot.Configuration.Port;
        _query.Text = snapshot.Configuration.TestQueryUrl; _cache.Text = snapshot.Configuration.TestCacheUrl;
        // The last line depends on the outcome: the error when the switch was not accepted, a
        // saved note after an apply, nothing after a plain read.
        _hdpStatus.Text = $"当前：{(snapshot.Configuration.TestMode == true ? "测试" : "正式")}；GMS {snapshot.GmsHost}:{snapshot.GmsPort}（{(snapshot.GmsConnected ? "已连接" : "未连接/等待认证")}）" +
            $"\n查询：{snapshot.QueryUrl}\n缓存：{snapshot.CacheUrl}" + (!snapshot.Accepted ? $"\n未切换：{snapshot.Error}" : applied ? "\n配置已保存；连接与指令验收需单独确认。" : string.Empty);
    }

    private async Task ReadGmsAsync(CancellationToken token)
    {
        // The token only stops Task.Run from starting. A GetSnapshot call that is already
        // running finishes, and the check after it drops the result.
        var snapshot = await Task.Run(ServiceLocator.GetService<IGmsEnvironmentSettingsService>().GetSnapshot, token); token.ThrowIfCancellationRequested();
        ShowGms(snapshot, string.Empty);
    }

    private async Task ApplyGmsAsync(CancellationToken token)
    {
        // Index 1 maps to Test; any other index maps to Production.
        var environment = _gmsEnvironment.SelectedIndex == 1 ? GmsEnvironment.Test : GmsEnvironment.Production;
        var service = ServiceLocator.GetService<IGmsEnvironmentSettingsService>();
        // The synchronous SetEnvironment runs on the thread pool; as with GetSnapshot, the token
        // only stops it from starting.
        var snapshot = await Task.Run(() => service.SetEnvironment(environment), token);
        token.ThrowIfCancellationRequested();
        // Written as soon as the save returns, then replaced below by the login or reconnect
        // outcome.
        ShowGms(snapshot, "配置已保存。");
        var auth = ServiceLocator.TryGetService<IAuthenticationService>();
        // With no authentication service or no current GMS auth snapshot, nothing is restarted and
        // the setting waits for login.
        if (auth == null || !auth.TryGetCurrentGmsAuthSnapshot(out _, out _))
        {
            ShowGms(snapshot, "配置已保存，登录后使用该环境启动业务 GMS。");
            return;
        }
        // The restart shares the 20-second token; if it times out, RunAsync reports cancellation
        // although the setting is already saved.
        var reconnected = await ServiceLocator.GetService<IGmsChannelService>().RestartAsync(token);
        token.ThrowIfCancellationRequested();
        ShowGms(snapshot, reconnected ? "配置已保存，已发起重连；尚不代表认证成功。" : "配置已保存，但重连未成功；请读取状态或登录后重试。");
    }

    private void ShowGms(GmsEnvironmentSnapshot snapshot, string result)
    {
        // The selector is re-synced to the environment the service reports, not to the one
        // requested.
        _confirmedGmsSelection = snapshot.Environment == GmsEnvironment.Test ? 1 : 0; SetSelection(_gmsEnvironment, _confirmedGmsSelection);
        var channel = ServiceLocator.TryGetService<IGmsChannelService>();
        // Channel state is read at display time and shows the "未启动" text when no channel service
        // is registered; a non-empty result goes on its own line.
        _gmsStatus.Text = $"当前：{(snapshot.Environment == GmsEnvironment.Test ? "测试" : "正式")}；{snapshot.Endpoint}；app_id={snapshot.AppId}" +
            $"\n通道：{channel?.CurrentState.ToString() ?? "未启动"}" + (result.Length == 0 ? string.Empty : "\n" + result);
    }
}
