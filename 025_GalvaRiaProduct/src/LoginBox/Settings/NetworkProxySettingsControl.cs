/*
 * Provides the proxy settings form shown before login. It loads the current ProxyManager settings
 * into a type selector, host and port boxes and optional credentials, and shows or hides rows to
 * suit the chosen type. On confirm it validates the form and passes a new ProxySettings to
 * ProxyManager.Apply. Confirm and the connectivity test both read the form through BuildFromForm,
 * so they always see the same values. The test does its network work on a thread-pool task and
 * writes the outcome, on the UI thread, into one shared result line; RefreshEnableState clears
 * that line whenever the type or authentication choice changes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GalvaRia.Http.Proxy;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product.LoginBox.Settings;

public sealed class NetworkProxySettingsControl : UserControl
{
    /// <summary>
    /// Item order must match the index mappings in LoadFromCurrent and SelectedType: 0 direct, 1
    /// system, 2 HTTP, 3 SOCKS5.
    /// </summary>
    private readonly ComboBox _typeBox;
    private readonly TextBox _hostBox;
    private readonly TextBox _portBox;
    private readonly CheckBox _authCheckBox;
    private readonly TextBox _userBox;
    private readonly TextBox _passBox;
    /// <summary>
    /// Shared status line used by validation errors on confirm, test progress and test results.
    /// </summary>
    private readonly TextBlock _testResult;
    private readonly TextBlock _testButton;
    /// <summary>
    /// These row containers are shown or hidden as whole units by RefreshEnableState.
    /// </summary>
    private readonly Control _testRow;
    private readonly Control _hostPortRow;
    private readonly Control _authRow;
    private readonly Control _credRow;
    private readonly TextBlock _connectionEmptyText;
    private readonly TextBlock _noteText;
    private readonly TextBlock _testEmptyText;
    private readonly Control _footer;

    /// <summary>
    /// Field order matters. The type and auth handlers call RefreshEnableState, which touches every
    /// row and text block. Those handlers can first fire inside LoadFromCurrent, so every field
    /// must be assigned before that call.
    /// </summary>
    public NetworkProxySettingsControl()
    {
        VerticalAlignment = VerticalAlignment.Stretch;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        MinHeight = 0;
        _typeBox = LoginSettingsPageBase.CreateProxyTypeComboBox();
        _typeBox.SelectionChanged += (_, _) => RefreshEnableState();

        _hostBox = LoginSettingsPageBase.CreateInputBox("例如 127.0.0.1");
        _portBox = LoginSettingsPageBase.CreateInputBox("例如 1080");
        _hostPortRow = BuildHostPortRow();

        _authCheckBox = new FxCheckBox { Content = "代理服务器需要身份验证" };
        _authCheckBox.SetForegroundKey("Brush.TextSecondary");
        _authCheckBox.IsCheckedChanged += (_, _) => RefreshEnableState();
        _authRow = LoginSettingsPageBase.BuildLabeledRow("身份验证", _authCheckBox);

        _userBox = LoginSettingsPageBase.CreateInputBox("用户名");
        _passBox = LoginSettingsPageBase.CreateInputBox("密码");
        _passBox.PasswordChar = '●';
        _credRow = BuildCredentialRow();
        _connectionEmptyText = CreateEmptyText();
        _testButton = new FxTextBlock { Text = "网络代理测试..." };
        _testButton.Cursor = new Cursor(StandardCursorType.Hand);
        _testButton.HorizontalAlignment = HorizontalAlignment.Left;
        _testButton.SetForegroundKey("Brush.Link");
        _testButton.SetFontSizeKey(FontKeys.Small);
        // The handler reads _testResult only when clicked, after the constructor has assigned it
        // below. Any exception from the test is logged and shown as a generic failure instead of
        // escaping the async void handler.
        _testButton.PointerPressed += async (_, _) =>
        {
            try
            {
                await RunTestAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError("[NetworkProxySettingsControl] Run proxy test failed: " + ex);
                _testResult.SetForegroundKey("Brush.StatusError100");
                _testResult.Text = "代理测试失败，请稍后重试。";
                _testResult.IsVisible = true;
            }
        };
        _testResult = new FxTextBlock { Text = string.Empty, TextWrapping = TextWrapping.Wrap };
        _testResult.SetFontSizeKey(FontKeys.Smaller);
        _noteText = new FxTextBlock
        {
            Text = GetPlatformProxyNoteText(),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 22,
            Opacity = 0.8
        };
        _noteText.SetForegroundKey("Brush.TextTertiary");
        _noteText.SetFontSizeKey(FontKeys.Smaller);
        _testEmptyText = CreateEmptyText();
        _testRow = LoginSettingsPageBase.BuildLabeledRow("测试连接", _testButton);

        Content = BuildContent();
        _footer = BuildFooter();

        // Loading may raise the selection and check handlers, which refresh the rows as the values
        // change.
        LoadFromCurrent();
        // If loading changes neither the selected index nor the check state, no handler fires, so
        // this explicit call keeps the rows in step with the loaded type in every case.
        RefreshEnableState();
    }

    /// <summary>
    /// The footer is built but not placed in Content; the host decides where the confirm and cancel
    /// buttons go.
    /// </summary>
    public Control Footer => _footer;

    /// <summary>
    /// Raised with true after valid settings are applied, and with false on cancel.
    /// </summary>
    public event Action<bool>? RequestClose;

    private Control BuildContent()
    {
        // Horizontal scrolling is disabled so the wrapping description and note texts wrap to the
        // available width.
        var scroll = new FxScrollViewer
        {
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            ShowScrollBarsOnPointerOver = false,
            MinHeight = 0,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        scroll.SetBackgroundKey("Brush.Transparent");

        var stack = new FxStackPanel { Orientation = Avalonia.Layout.Orientation.Vertical };
        stack.SetSpacingMetric(LoginSettingsPageBase.SectionSpacingMetric);
        stack.Children.Add(LoginSettingsPageBase.CreatePageTitle("网络"));
        stack.Children.Add(LoginSettingsPageBase.CreatePageDescription("登录前设置网络代理，作用于 HTTP 请求、行情连接以及相关网页登录能力。"));
        var modeGroup = LoginSettingsPageBase.CreateVerticalGroup();
        modeGroup.Children.Add(LoginSettingsPageBase.BuildLabeledRow("代理类型", _typeBox));
        stack.Children.Add(LoginSettingsPageBase.CreateSection("代理模式", modeGroup));

        var connectionGroup = LoginSettingsPageBase.CreateVerticalGroup();
        // The empty-text line and the endpoint rows share this group; RefreshEnableState shows one
        // side or the other.
        connectionGroup.Children.Add(_connectionEmptyText);
        connectionGroup.Children.Add(_hostPortRow);
        connectionGroup.Children.Add(_authRow);
        connectionGroup.Children.Add(_credRow);
        stack.Children.Add(LoginSettingsPageBase.CreateSection("连接配置", connectionGroup));

        var testGroup = LoginSettingsPageBase.CreateVerticalGroup();
        testGroup.Children.Add(_testEmptyText);
        testGroup.Children.Add(_testRow);
        testGroup.Children.Add(_noteText);
        testGroup.Children.Add(_testResult);
        stack.Children.Add(LoginSettingsPageBase.CreateSection("连通性检测", testGroup));

        scroll.Content = stack;
        return scroll;
    }

    private Control BuildFooter()
    {
        var panel = LoginSettingsPageBase.CreateFooterPanel();
        var confirm = new FxButton
        {
            Content = "确定",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Medium,
            Width = 80,
            Height = 32
        };
        var cancel = new FxButton
        {
            Content = "取消",
            Variant = GalvaRiaButtonVariant.Default,
            Size = GalvaRiaControlSize.Medium,
            Width = 80,
            Height = 32
        };

        confirm.Click += OnConfirm;
        cancel.Click += (_, _) => RequestClose?.Invoke(false);
        panel.Children.Add(confirm);
        panel.Children.Add(cancel);
        return panel;
    }

    /// <summary>
    /// Three columns: a fixed 80-pixel label, then host and port splitting the remaining width
    /// evenly. AddElement takes the column first and the row second.
    /// </summary>
    private Grid BuildHostPortRow()
    {
        var grid = LoginSettingsPageBase.CreateFormGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(80, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.AddElement(LoginSettingsPageBase.CreateFieldLabel("地址 / 端口"), 0, 0);
        grid.AddElement(_hostBox, 1, 0);
        grid.AddElement(_portBox, 2, 0);
        return grid;
    }

    private Grid BuildCredentialRow()
    {
        var grid = LoginSettingsPageBase.CreateFormGrid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(80, GridUnitType.Pixel));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        grid.AddElement(LoginSettingsPageBase.CreateFieldLabel("用户名 / 密码"), 0, 0);
        grid.AddElement(_userBox, 1, 0);
        grid.AddElement(_passBox, 2, 0);
        return grid;
    }

    private static FxTextBlock CreateEmptyText()
    {
        var text = new FxTextBlock
        {
            TextWrapping = TextWrapping.Wrap
        };
        text.SetFontSizeKey(FontKeys.Smaller);
        text.SetForegroundKey("Brush.TextTertiary");
        return text;
    }

    /// <summary>
    /// Evaluated once at construction. On macOS the wording splits at version 14, because the note
    /// describes different WebView behaviour below that version.
    /// </summary>
    private static string GetPlatformProxyNoteText()
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "说明：HTTP 请求、行情连接与 WebView 会按当前代理模式分别适配。";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return OperatingSystem.IsMacOSVersionAtLeast(14)
                ? "说明：HTTP 请求、行情连接与 WebView 会按当前代理模式分别适配；WebView 应急期间临时切换网络路径，到期恢复当前代理设置。"
                : "说明：HTTP 请求与行情连接会按当前代理模式分别适配；macOS 14 以下的 WebView 使用系统网络设置，不支持应用内 HTTP/SOCKS5 代理及应急切换。";
        }

        return "说明：HTTP 请求与行情连接会按当前代理模式分别适配；WebView 的代理行为可能因平台实现不同而存在差异。";
    }

    /// <summary>
    /// If there are no current settings, a default ProxySettings is used. Any type without a
    /// mapping shows as index 0 (direct). A port of 0 or below loads as an empty box: Port 0 gives
    /// an empty box, and 1080 gives "1080".
    /// </summary>
    private void LoadFromCurrent()
    {
        var s = ProxyManager.Current ?? new ProxySettings();
        _typeBox.SelectedIndex = s.Type switch
        {
            ProxyType.None => 0,
            ProxyType.System => 1,
            ProxyType.Http => 2,
            ProxyType.Socks5 => 3,
            _ => 0
        };
        _hostBox.Text = s.Host;
        _portBox.Text = s.Port > 0 ? s.Port.ToString() : string.Empty;
        _authCheckBox.IsChecked = s.HasCredentials;
        _userBox.Text = s.Username ?? string.Empty;
        _passBox.Text = s.Password ?? string.Empty;
    }

    /// <summary>
    /// Inverse of the mapping in LoadFromCurrent. An out-of-range index, including -1 for no
    /// selection, falls back to None.
    /// </summary>
    private ProxyType SelectedType => _typeBox.SelectedIndex switch
    {
        0 => ProxyType.None,
        1 => ProxyType.System,
        2 => ProxyType.Http,
        3 => ProxyType.Socks5,
        _ => ProxyType.None
    };

    /// <summary>
    /// Http or Socks5 shows the host/port row, the auth row and the note. System hides those rows
    /// but keeps the test row. None hides the test row and shows a no-test message instead.
    /// Credential boxes are enabled only for an endpoint type with the box ticked, so switching
    /// from Http to System disables them even while the box stays ticked.
    /// </summary>
    private void RefreshEnableState()
    {
        var t = SelectedType;
        bool isEndpointMode = t is ProxyType.Http or ProxyType.Socks5;
        bool isSystemMode = t == ProxyType.System;
        bool authOn = isEndpointMode && _authCheckBox.IsChecked == true;

        _connectionEmptyText.IsVisible = !isEndpointMode;
        _connectionEmptyText.Text = isSystemMode
            ? "当前代理模式跟随系统设置，无需在此填写地址、端口或身份验证信息。"
            : "当前代理模式为直连，无需配置连接信息。";
        _hostPortRow.IsVisible = isEndpointMode;
        _authRow.IsVisible = isEndpointMode;
        _credRow.IsVisible = authOn;
        _noteText.IsVisible = isEndpointMode;
        _hostBox.IsEnabled = isEndpointMode;
        _portBox.IsEnabled = isEndpointMode;
        _authCheckBox.IsEnabled = isEndpointMode;
        _testEmptyText.IsVisible = !isEndpointMode && !isSystemMode;
        _testEmptyText.Text = "当前代理模式无需进行代理连通性检测。";
        _testRow.IsVisible = isEndpointMode || isSystemMode;
        _userBox.IsEnabled = authOn;
        _passBox.IsEnabled = authOn;
        // Clearing on every refresh keeps a test result from outliving the settings it was run
        // with.
        _testResult.Text = string.Empty;
        _testResult.IsVisible = false;
    }

    /// <summary>
    /// A failed port parse is ignored: "abc" or an empty box leaves port 0, and " 1080 " trims to
    /// 1080. Range checks are left to IsValid. Username and password are copied only when
    /// RequiresEndpoint holds and the box is ticked, so text left in disabled boxes is not saved.
    /// Host is trimmed but the credentials are not.
    /// </summary>
    private ProxySettings BuildFromForm()
    {
        var s = new ProxySettings
        {
            Type = SelectedType,
            Host = _hostBox.Text?.Trim() ?? string.Empty
        };
        _ = int.TryParse(_portBox.Text?.Trim(), out int port);
        s.Port = port;
        if (s.RequiresEndpoint && _authCheckBox.IsChecked == true)
        {
            s.Username = _userBox.Text ?? string.Empty;
            s.Password = _passBox.Text ?? string.Empty;
        }

        return s;
    }

    /// <summary>
    /// On invalid input the dialog stays open and shows the message in the result line. Only a
    /// valid form is applied, and then closes with true.
    /// </summary>
    private void OnConfirm(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var s = BuildFromForm();
        if (!s.IsValid())
        {
            _testResult.SetForegroundKey("Brush.StatusError100");
            _testResult.Text = "请填写有效的代理地址和端口。";
            _testResult.IsVisible = true;
            return;
        }

        ProxyManager.Apply(s);
        RequestClose?.Invoke(true);
    }

    /// <summary>
    /// None just clears the result, System probes the OS proxy, and the remaining types are
    /// validated before a two-stage network test.
    /// </summary>
    private async Task RunTestAsync()
    {
        var settings = BuildFromForm();
        if (settings.Type == ProxyType.None)
        {
            _testResult.SetForegroundKey("Brush.TextTertiary");
            _testResult.Text = string.Empty;
            _testResult.IsVisible = false;
            return;
        }

        if (settings.Type == ProxyType.System)
        {
            await TestSystemProxyAsync().ConfigureAwait(true);
            return;
        }

        if (!settings.IsValid())
        {
            _testResult.SetForegroundKey("Brush.StatusError100");
            _testResult.Text = "请先填写有效的代理地址。";
            _testResult.IsVisible = true;
            return;
        }

        _testResult.SetForegroundKey("Brush.TextTertiary");
        _testResult.Text = "正在测试代理连通性...";
        _testResult.IsVisible = true;
        // Task.Run starts the socket work on a pool thread. ConfigureAwait(true) resumes on the UI
        // context, and the label update is still posted through the UI dispatcher.
        var (ok, message) = await Task.Run(() => TryConnectProxyAsync(settings)).ConfigureAwait(true);
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            _testResult.SetForegroundKey(ok ? "Brush.StatusSuccess100" : "Brush.StatusError100");
            _testResult.Text = message;
            _testResult.IsVisible = true;
        });
    }

    /// <summary>
    /// Asks SystemProxyResolver which proxy it returns for example.com:443. A null result counts as
    /// success, since traffic then goes direct.
    /// </summary>
    private async Task TestSystemProxyAsync()
    {
        _testResult.SetForegroundKey("Brush.TextTertiary");
        _testResult.Text = "正在探测系统代理设置...";
        var (ok, message) = await Task.Run(() =>
        {
            ProxySettings? s = SystemProxyResolver.ResolveForTcpTarget("example.com", 443);
            if (s is null)
            {
                return (true, "未检测到系统代理；当前网络将走直连。");
            }

            try
            {
                // This blocks with GetResult, but only on the Task.Run pool thread, never on the
                // UI thread. It passes the default token, so nothing here cancels it.
                using var client = SocksProxyConnector
                    .ConnectAsync(s, "example.com", 443, 6000, default)
                    .GetAwaiter().GetResult();
                return (true, $"已检测到系统代理 {s.Host}:{s.Port}，握手到 example.com:443 成功。");
            }
            catch (Exception ex)
            {
                return (false, $"系统代理 {s.Host}:{s.Port} 握手失败：{ex.Message}");
            }
        }).ConfigureAwait(true);
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
        {
            _testResult.SetForegroundKey(ok ? "Brush.StatusSuccess100" : "Brush.StatusError100");
            _testResult.Text = message;
            _testResult.IsVisible = true;
        });
    }

    /// <summary>
    /// Stage one is a plain TCP connect to the proxy under a 5-second token. Stage two is a
    /// handshake through the proxy to example.com:80 with its own 8-second token. The first client
    /// is disposed before stage two, which opens its own connection.
    /// </summary>
    private static async Task<(bool ok, string message)> TryConnectProxyAsync(ProxySettings settings)
    {
        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(5));
        try
        {
            using var client = new System.Net.Sockets.TcpClient();
            await client.ConnectAsync(settings.Host, settings.Port, timeout.Token).AsTask().ConfigureAwait(false);
            if (!client.Connected)
            {
                return (false, $"无法连接到代理 {settings.Host}:{settings.Port}。");
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation here comes from the 5-second token, so it is reported as a timeout.
            return (false, $"连接代理 {settings.Host}:{settings.Port} 超时（5s）。");
        }
        catch (System.Net.Sockets.SocketException sxe)
        {
            // Socket failures such as a refused connection or an unknown host report their
            // SocketErrorCode alongside the message.
            return (false, $"连接代理失败：{sxe.SocketErrorCode}（{sxe.Message}）");
        }
        catch (Exception ex)
        {
            return (false, $"连接代理失败：{ex.Message}");
        }

        using var socksTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(8));
        try
        {
            using var tunneled = await SocksProxyConnector
                .ConnectAsync(settings, "example.com", 80, 5000, socksTimeout.Token)
                .ConfigureAwait(false);
            // Success requires both stages: the proxy port accepted a connection and the tunnelled
            // connect completed.
            return (true, $"代理可用：成功通过 {settings.Type} 代理握手到 example.com:80。");
        }
        catch (Exception ex)
        {
            return (false, $"代理握手失败：{ex.Message}");
        }
    }
}
