/*
 * Builds the product and version settings panel: a version row with a NEW badge and an upgrade
 * button, a status line, and, when self-update is supported, two switches that persist
 * UpdatePreferences. The visible state comes from the coordinator. ApplyFlowState reads its
 * availability and snapshot, then rewrites the button caption, whether the button is enabled, and
 * the status text. It runs at construction, on every attach, and on each StateChanged while the
 * control is attached. RefreshStatusAsync starts an explicit check and applies the result on the
 * UI thread. When self-update is unsupported, the badge and button stay hidden and a managed
 * status text is shown.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.Interface.Update;
using GalvaRia.Model;
using GalvaRia.UI;
using Avalonia.Media;

namespace GalvaRia.CompositeControl.Update;

/// <summary>
/// 设置 → 产品与版本：本地版本、「立即升级」按钮与自动更新偏好
/// （自动下载开关、盘中免打扰开关）。
/// 本地版本左对齐，立即升级按钮右对齐，下方为状态文案；NEW 角标与升级按钮仅在有可用更新时出现。
/// 状态走 <see cref="IUpdateFlowCoordinator.StateChanged"/>，离开视觉树即解绑。
/// </summary>
public sealed class UpdateSettingsContent : UserControl
{
    private const double PanelWidth = 360;
    private const double UpgradeButtonMinWidth = 96;
    private const string UpgradeButtonBackgroundBrushKey = "Brush.SurfaceButtonBrand10";
    private const string UpgradeButtonPressedBackgroundBrushKey = "Brush.SurfaceActive";
    private const string UpgradeButtonHoverOverlayBrushKey = "Brush.Interactive.HoverSurface";
    private const string UpgradeButtonForegroundBrushKey = "Brush.TextBrand";

    private readonly IUpdateService _updateService;
    private readonly IUpdateFlowCoordinator _coordinator;
    /// <summary>
    /// Optional; when present, its SupportsSelfUpdate and SettingsStatusText take precedence over
    /// the service's IsSupported and the default unsupported text.
    /// </summary>
    private readonly IUpdatePolicy? _updatePolicy;
    /// <summary>
    /// Read once here and used only to seed the switch positions; later saves go through the store,
    /// not this field.
    /// </summary>
    private readonly UpdatePreferences _preferences;
    private readonly FxTextBlock _statusText;
    private readonly UpdateNewBadge _newBadge;
    private readonly FxButton _upgradeButton;
    private readonly Action? _onRequestClose;

    /// <param name="onRequestClose">点击"立即升级"时的回调（典型是关闭 Popover），
    /// 避免弹层挡住后续的安装进度反馈。</param>
    public UpdateSettingsContent(
        IUpdateService updateService,
        IUpdateFlowCoordinator coordinator,
        Action? onRequestClose = null,
        IUpdatePolicy? updatePolicy = null)
    {
        _updateService = updateService;
        _coordinator = coordinator;
        _updatePolicy = updatePolicy;
        _onRequestClose = onRequestClose;
        _preferences = UpdatePreferencesStore.Load();

        _statusText = CreateText("正在检查更新…", FontKeys.Small, BrushKeys.TextTertiary);
        _newBadge = new UpdateNewBadge();
        _upgradeButton = new FxButton
        {
            Content = "立即升级",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = UpgradeButtonMinWidth,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ApplyUpgradeButtonVisualStyle(_upgradeButton);
        _upgradeButton.Click += (_, _) =>
        {
            // 先关闭弹层，避免遮挡后续的安装进度与重启提示。
            _onRequestClose?.Invoke();
            // One button does two jobs: in Ready it installs the downloaded package (its caption
            // then reads restart), otherwise it starts a manual check-and-prompt.
            if (_coordinator.Snapshot.State == UpdateFlowState.Ready)
            {
                // The task is discarded; InstallPendingAsync catches and logs its own exceptions.
                _ = InstallPendingAsync();
            }
            else
            {
                _coordinator.CheckAndPromptInBackground(UpdateTriggerType.Manual);
            }
        };

        var panel = new FxStackPanel { Orientation = Orientation.Vertical, Width = PanelWidth };
        ThemeMetricExtension.SetSpacingMetric(panel, ComponentMetricKeys.GapMd);
        ThemeMetricExtension.SetMarginMetrics(panel,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);

        // 关于行：上方为版本行（左侧本地版本 + NEW 角标，右侧立即升级），下方为状态文案。
        var aboutRow = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
        };
        ThemeMetricExtension.SetSpacingMetric(aboutRow, ComponentMetricKeys.GapXs);
        var aboutLifts = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ThemeMetricExtension.SetSpacingMetric(aboutLifts, ComponentMetricKeys.GapXs);
        aboutLifts.Children.Add(CreateText(
            "当前版本 " + FormatVersion(_updateService.GetLocalVersion()),
            FontKeys.Normal,
            BrushKeys.TextPrimary,
            FontWeight.SemiBold));
        aboutLifts.Children.Add(_newBadge);
        // 版本固定在左列（Column 0），立即升级钉在右列（Column 1），NEW 角标显隐不挤动按钮。
        var versionGrid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
        };
        Grid.SetColumn(aboutLifts, 0);
        versionGrid.Children.Add(aboutLifts);
        Grid.SetColumn(_upgradeButton, 1);
        versionGrid.Children.Add(_upgradeButton);
        aboutRow.Children.Add(versionGrid);
        aboutRow.Children.Add(_statusText);
        panel.Children.Add(aboutRow);

        // The switches are added only if self-update is supported at construction; this check is
        // not repeated, so later changes never add or remove them.
        if (IsSelfUpdateSupportedByPolicy())
        {
            // Each switch saves through a with-expression applied to the latest stored record, so
            // changing one switch keeps the other's stored value.
            panel.Children.Add(BuildToggleRow(
                "自动在后台下载更新", "下载完成后提醒，由你确认安装",
                _preferences.AutoBackgroundDownload,
                value => _ = SavePreferencesAsync(p => p with { AutoBackgroundDownload = value })));
            panel.Children.Add(BuildToggleRow(
                "盘中免打扰", "交易时段仅保留标题栏角标提醒",
                _preferences.TradingHoursQuiet,
                value => _ = SavePreferencesAsync(p => p with { TradingHoursQuiet = value })));
        }

        Content = panel;

        AttachedToVisualTree += (_, _) =>
        {
            // Subscribing on attach and unsubscribing on detach releases the coordinator's
            // reference once the control leaves the tree; each re-attach subscribes again and
            // catches up immediately.
            _coordinator.StateChanged += OnFlowStateChanged;
            ApplyFlowState();
        };
        DetachedFromVisualTree += (_, _) => _coordinator.StateChanged -= OnFlowStateChanged;
        // Fills the initial state so the panel is correct even before it is first attached.
        ApplyFlowState();
    }

    /// <summary>立即升级：安装已下载的更新，失败时记录日志。</summary>
    private async Task InstallPendingAsync()
    {
        try
        {
            await _coordinator.InstallPendingAsync();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"UpdateSettingsContent install failed: {ex}");
        }
    }

    private void OnFlowStateChanged(object? sender, EventArgs e) => ApplyFlowState();

    // 只刷新基于流程态的按钮、状态文案与 NEW 角标；本地版本文本在构造时生成，不随状态变更。
    private void ApplyFlowState()
    {
        ApplyAvailabilityState(_coordinator.HasAvailableUpdate, _coordinator.AvailableVersion);
        // In the unsupported case ApplyAvailabilityState has already shown the managed text, so
        // the flow-specific captions and messages are skipped.
        if (!IsSelfUpdateSupportedByPolicy())
        {
            return;
        }

        UpdateFlowSnapshot snapshot = _coordinator.Snapshot;
        _upgradeButton.Content = snapshot.State == UpdateFlowState.Ready ? "立即重启" : "立即升级";
        // The button is disabled during a check, a download or an install; Ready, Failed and any
        // other state leave it clickable.
        _upgradeButton.IsEnabled = !(snapshot.State is UpdateFlowState.Checking
            or UpdateFlowState.Downloading or UpdateFlowState.Installing);
        // States not listed keep the current text, which ApplyAvailabilityState has just set to
        // either the new version found or already up to date.
        _statusText.Text = snapshot.State switch
        {
            UpdateFlowState.Checking => "正在检查更新…",
            UpdateFlowState.Downloading => $"正在下载 {FormatVersion(snapshot.Version)}",
            UpdateFlowState.Ready => $"{FormatVersion(snapshot.Version)} 已就绪，重启后安装",
            UpdateFlowState.Installing => "正在启动安装器…",
            UpdateFlowState.Failed => snapshot.Message ?? "更新失败，请重试",
            _ => _statusText.Text,
        };
    }

    /// <summary>
    /// 主动发起一次可用性检查，并把结果反映到「立即升级」与状态文案。
    /// 以结果的 Data 是否为空判断有无更新；检查出错时显示错误信息。
    /// </summary>
    public async Task RefreshStatusAsync()
    {
        try
        {
            if (!IsSelfUpdateSupportedByPolicy())
            {
                // 非自升级渠道：显示策略提供的状态文案。
                ApplyManagedState();
                return;
            }

            // The checking text appears at once; the coordinator's result arrives later.
            _statusText.Text = "正在检查更新…";
            ResultInfo<GalvaRia.Model.Models.UpdatePackageInfo> result =
                await _coordinator.CheckAvailabilityAsync(UpdateTriggerType.Manual);
            // The result is applied through the UI dispatcher because the continuation is not
            // guaranteed to run on the UI thread.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // 以 result.Data 的有无判定可用性。
                if (result.Data == null)
                {
                    // No package means no update: the badge and button are hidden, and an error
                    // result then replaces the up-to-date text with its message.
                    ApplyAvailabilityState(false, null);
                    if (result.IsError)
                    {
                        _statusText.Text = result.ErrorMsg ?? "检查更新失败";
                    }

                    return;
                }

                // With a package present, the coordinator's own availability and snapshot decide
                // the display rather than result.Data itself.
                ApplyFlowState();
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn("UpdateSettingsContent refresh status failed: " + ex.Message);
            // After a thrown exception only the status text changes; the badge and button keep
            // their previous visibility.
            await Dispatcher.UIThread.InvokeAsync(() => _statusText.Text = "检查更新失败");
        }
    }

    private void ApplyAvailabilityState(bool hasAvailableUpdate, string? availableVersion)
    {
        if (!IsSelfUpdateSupportedByPolicy())
        {
            ApplyManagedState();
            return;
        }

        _newBadge.IsVisible = hasAvailableUpdate;
        _upgradeButton.IsVisible = hasAvailableUpdate;
        _statusText.Text = hasAvailableUpdate
            ? "发现新版本 " + FormatVersion(availableVersion)
            : "已是最新版本";
    }

    /// <summary>
    /// A policy decides whenever one is given; without a policy the service's IsSupported decides.
    /// </summary>
    private bool IsSelfUpdateSupportedByPolicy()
        => _updatePolicy?.SupportsSelfUpdate ?? _updateService.IsSupported;

    private void ApplyManagedState()
    {
        _newBadge.IsVisible = false;
        _upgradeButton.IsVisible = false;
        // The policy's text is used when it is non-null; otherwise the built-in unsupported
        // message is shown.
        _statusText.Text = _updatePolicy?.SettingsStatusText ?? "当前版本不支持自动升级";
    }

    private static async Task SavePreferencesAsync(Func<UpdatePreferences, UpdatePreferences> change)
    {
        try
        {
            // The store writes the file synchronously under its lock, so the write runs on the
            // thread pool. On failure the error is logged and a toast is shown, but the switch
            // keeps its new position.
            await Task.Run(() => UpdatePreferencesStore.Update(change));
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogError($"UpdateSettingsContent save failed: {ex}");
            ToastService.ShowError("更新设置保存失败，请重试");
        }
    }

    private static Control BuildToggleRow(string title, string subtitle, bool initial,
        Action<bool> onChanged)
    {
        var text = new FxStackPanel { Orientation = Orientation.Vertical, VerticalAlignment = VerticalAlignment.Center };
        ThemeMetricExtension.SetSpacingMetric(text, ComponentMetricKeys.GapXs);
        text.Children.Add(CreateText(title, FontKeys.Normal, BrushKeys.TextPrimary));
        text.Children.Add(CreateText(subtitle, FontKeys.Smaller, BrushKeys.TextTertiary, wrap: true));

        var toggle = new FxSwitch { IsChecked = initial, Size = GalvaRiaControlSize.Medium, VerticalAlignment = VerticalAlignment.Center };
        // IsChecked is nullable; an indeterminate null is reported as false.
        toggle.IsCheckedChanged += (_, _) => onChanged(toggle.IsChecked == true);

        var dock = new FxDockPanel();
        // toggle 停靠右侧，文本自动填充剩余空间
        toggle.SetValue(DockPanel.DockProperty, Dock.Right);
        toggle.Margin = new Thickness(8, 0, 0, 0);
        // Order matters: DockPanel gives the remaining space to its last child, so the toggle must
        // be added before the text.
        dock.Children.Add(toggle);
        dock.Children.Add(text);
        return dock;
    }

    private static FxTextBlock CreateText(string text, string fontSizeKey, string foregroundKey,
        FontWeight weight = FontWeight.Normal, bool wrap = false)
    {
        var block = new FxTextBlock
        {
            Text = text,
            FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        };
        TextBlockExtension.SetFontSizeKey(block, fontSizeKey);
        TextBlockExtension.SetForegroundKey(block, foregroundKey);
        return block;
    }

    private static void ApplyUpgradeButtonVisualStyle(FxButton button)
    {
        button.UseHoverOverlay = true;
        // Brush assignments sit in a callback registered together with the keys it reads, instead
        // of being set once with fixed values.
        button.BindThemeTokens(() =>
        {
            button.NormalBackground = Themes.Brushes[UpgradeButtonBackgroundBrushKey];
            button.PressedBackground = Themes.Brushes[UpgradeButtonPressedBackgroundBrushKey];
            button.HoverBackground = Themes.Brushes[UpgradeButtonHoverOverlayBrushKey];
            button.NormalForeground = Themes.Brushes[UpgradeButtonForegroundBrushKey];
            button.HoverForeground = Themes.Brushes[UpgradeButtonForegroundBrushKey];
            button.NormalBorderBrush = Themes.Brushes[BrushKeys.Transparent];
            button.HoverBorderBrush = Themes.Brushes[BrushKeys.Transparent];
            button.PressedBorderBrush = Themes.Brushes[BrushKeys.Transparent];
        }, UpgradeButtonBackgroundBrushKey, UpgradeButtonPressedBackgroundBrushKey,
            UpgradeButtonHoverOverlayBrushKey, UpgradeButtonForegroundBrushKey, BrushKeys.Transparent);
    }
    /// <summary>版本号统一带 "v" 前缀显示（已有 "v"/"V" 前缀时不重复添加）。</summary>
    private static string FormatVersion(string? version)
    {
        // Examples: null becomes "" and then "v"; " 1.2.3 " becomes "v1.2.3"; "V2.0" is left as
        // "V2.0".
        string value = (version ?? string.Empty).Trim();
        return value.StartsWith('v') || value.StartsWith('V') ? value : "v" + value;
    }
}
