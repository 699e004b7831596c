/*
 * Holds the update-related user preferences, saves them as JSON in the update config directory,
 * and builds the settings panel that shows the version and update status. The panel constructor
 * loads the preferences and lays out the version row, upgrade button and status line. It adds two
 * toggles only when self-update is supported, and each toggle writes the whole preference object
 * back when it changes. Availability comes from the coordinator: its cached state is applied
 * during construction, and RefreshStatusAsync runs a manual check and applies the result on the UI
 * thread. When self-update is unsupported, every path falls back to a managed state with no badge
 * and no button.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Interface.Update;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Models;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Update;

/// <summary>
/// 用户偏好持久化（更新通道专用，与业务设置无关）。
/// </summary>
public sealed class UpdatePreferences
{
    /// <summary>
    /// These defaults are what Load returns whenever the file is missing or unreadable: background
    /// install off and quiet trading hours on.
    /// </summary>
    public bool AutoBackgroundInstall { get; set; } = false;
    public bool TradingHoursQuiet { get; set; } = true;
}

/// <summary>
/// 偏好本地存储。
/// 位置：Business.Paths.AppPaths.UpdateConfigDir/update-preferences.json
/// </summary>
public static class UpdatePreferencesStore
{
    private const string FileName = "update-preferences.json";

    /// <summary>
    /// Evaluated on each access, so the directory is read anew for every load and save.
    /// </summary>
    private static string FilePath => System.IO.Path.Combine(GalvaRia.Business.Paths.AppPaths.UpdateConfigDir, FileName);

    /// <summary>读取偏好；读取失败时返回默认值。</summary>
    public static UpdatePreferences Load()
    {
        try
        {
            var data = GalvaRia.Util.JsonHelper.ReadJsonFileData<UpdatePreferences>(FilePath, out var ok);
            // Falls back to defaults both when the helper reports failure through ok and when it
            // returns null data.
            return ok && data != null ? data : new UpdatePreferences();
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"UpdatePreferencesStore load failed: {ex.Message}");
            return new UpdatePreferences();
        }
    }

    /// <summary>保存偏好。</summary>
    public static void Save(UpdatePreferences preferences)
    {
        try
        {
            // Errors are only logged, so a failed save leaves the in-memory choice and the file
            // out of step until the next successful save.
            GalvaRia.Util.JsonHelper.SaveJsonFile(preferences, FilePath);
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"UpdatePreferencesStore save failed: {ex.Message}");
        }
    }
}

/// <summary>
/// 设置菜单的"系统更新"面板（复合控件）。
/// 检查更新成功（无新版）→ 显示当前版本 + "已是最新版本"，无"新"角标、无立即升级；
/// 新版可用 → 当前版本 + "新"角标（紧跟版本号后）+ "立即升级"按钮。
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
    /// Optional. When present, it decides support and supplies the managed status text, overriding
    /// the service.
    /// </summary>
    private readonly IUpdatePolicy? _updatePolicy;
    private readonly UpdatePreferences _preferences;
    private readonly FxTextBlock _statusText;
    private readonly UpdateNewBadge _newBadge;
    private readonly FxButton _upgradeButton;
    /// <summary>
    /// Optional host callback. The upgrade click skips it when it is null.
    /// </summary>
    private readonly Action? _onRequestClose;

    public UpdateSettingsContent(IUpdateService updateService, IUpdateFlowCoordinator coordinator, Action? onRequestClose = null, IUpdatePolicy? updatePolicy = null)
    {
        _updateService = updateService;
        _coordinator = coordinator;
        _updatePolicy = updatePolicy;
        _onRequestClose = onRequestClose;
        // Loaded once per panel. Both toggles change and save this same instance.
        _preferences = UpdatePreferencesStore.Load();

        // Placeholder text that stays until ApplyAvailabilityState runs at the end of the
        // constructor.
        _statusText = CreateText("正在检查更新…", FontKeys.Small, "Brush.TextTertiary");
        _newBadge = new UpdateNewBadge();

        _upgradeButton = new FxButton
        {
            Content = "立即升级",
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = UpgradeButtonMinWidth,
            VerticalAlignment = VerticalAlignment.Center
        };
        ApplyUpgradeButtonVisualStyle(_upgradeButton);
        // 手动升级：点击后先关闭设置窗口再触发更新流程
        _upgradeButton.Click += (_, _) =>
        {
            _onRequestClose?.Invoke();
            _coordinator.CheckAndPromptInBackground(UpdateTriggerType.Manual);
        };

        var root = new FxStackPanel { Orientation = Orientation.Vertical, Width = PanelWidth };
        root.SetSpacingMetric(ComponentMetricKeys.GapMd);
        root.SetMarginMetrics(
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingSm,
            ComponentMetricKeys.PaddingMd,
            ComponentMetricKeys.PaddingMd);

        var statusStack = new FxStackPanel { Orientation = Orientation.Vertical };
        statusStack.SetSpacingMetric(ComponentMetricKeys.GapXs);

        var versionRow = new FxStackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        versionRow.SetSpacingMetric(ComponentMetricKeys.GapXs);
        // The local version is read once here and is not refreshed by RefreshStatusAsync.
        versionRow.Children.Add(CreateText($"当前版本 {FormatVersion(_updateService.GetLocalVersion())}", FontKeys.Normal, "Brush.TextPrimary", FontWeight.SemiBold));
        versionRow.Children.Add(_newBadge);

        // The version row fills the star column and the upgrade button sits at the right in the
        // Auto column, which collapses when the button is hidden.
        var statusGrid = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        Grid.SetColumn(versionRow, 0);
        statusGrid.Children.Add(versionRow);
        Grid.SetColumn(_upgradeButton, 1);
        statusGrid.Children.Add(_upgradeButton);

        statusStack.Children.Add(statusGrid);
        statusStack.Children.Add(_statusText);

        root.Children.Add(statusStack);

        // The toggles are built only here, so a later refresh cannot add them.
        if (IsSelfUpdateSupportedByPolicy())
        {
            // 用户偏好开关
            root.Children.Add(BuildToggleRow(
                "自动在后台下载并安装更新",
                "下载完成后在退出或重启时自动安装",
                _preferences.AutoBackgroundInstall,
                value =>
                {
                    _preferences.AutoBackgroundInstall = value;
                    UpdatePreferencesStore.Save(_preferences);
                }));
            root.Children.Add(BuildToggleRow(
                "盘中免打扰",
                "交易时段仅保留标题栏角标提醒",
                _preferences.TradingHoursQuiet,
                value =>
                {
                    _preferences.TradingHoursQuiet = value;
                    UpdatePreferencesStore.Save(_preferences);
                }));
        }

        Content = root;

        // 打开时同步协调器中的可用更新状态
        ApplyAvailabilityState(_coordinator.HasAvailableUpdate, _coordinator.AvailableVersion);
    }

    /// <summary>刷新面板状态（仅检查可用性，不下载）。</summary>
    public async Task RefreshStatusAsync()
    {
        try
        {
            // An unsupported policy returns early, before the coordinator is asked and before the
            // placeholder text is shown.
            if (!IsSelfUpdateSupportedByPolicy())
            {
                ApplyManagedState();
                return;
            }

            // Set on the calling thread before the await. Only the result is marshalled to the UI
            // thread.
            _statusText.Text = "正在检查更新…";
            var check = await _coordinator.CheckAvailabilityAsync(UpdateTriggerType.Manual);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Null Data means no newer package. Otherwise its package_version is shown after
                // passing through FormatVersion.
                if (check.Data == null)
                {
                    ApplyAvailabilityState(false, null);
                    return;
                }
                ApplyAvailabilityState(true, check.Data.package_version);
            });
        }
        catch (Exception ex)
        {
            LogHelper.Quote.LogWarn($"UpdateSettingsContent refresh status failed: {ex.Message}");
            // On failure only the status text changes. The badge and button keep whatever state
            // was last applied.
            await Dispatcher.UIThread.InvokeAsync(() => _statusText.Text = "检查更新失败");
        }
    }

    private void ApplyAvailabilityState(bool hasAvailableUpdate, string? availableVersion)
    {
        // Uses the same guard as RefreshStatusAsync, so the cached state applied by the
        // constructor also respects the policy.
        if (!IsSelfUpdateSupportedByPolicy())
        {
            ApplyManagedState();
            return;
        }

        _newBadge.IsVisible = hasAvailableUpdate;
        _upgradeButton.IsVisible = hasAvailableUpdate;
        // Example: an available version "2.1.0" shows the badge and the button, with the status
        // reading "发现新版本 v2.1.0".
        _statusText.Text = hasAvailableUpdate ? $"发现新版本 {FormatVersion(availableVersion)}" : "已是最新版本";
    }

    private bool IsSelfUpdateSupportedByPolicy()
    {
        // The policy wins whenever one was supplied, even if the service reports support. The
        // service's IsSupported applies only when there is no policy.
        return _updatePolicy?.SupportsSelfUpdate ?? _updateService.IsSupported;
    }

    private void ApplyManagedState()
    {
        _newBadge.IsVisible = false;
        _upgradeButton.IsVisible = false;
        // Falls back to a fixed text when there is no policy or when the policy gives null.
        _statusText.Text = _updatePolicy?.SettingsStatusText ?? "当前版本不支持自动升级";
    }

    private static Control BuildToggleRow(
        string title,
        string subtitle,
        bool initial,
        Action<bool> onChanged)
    {
        var textStack = new FxStackPanel
        {
            Orientation = Orientation.Vertical,
            VerticalAlignment = VerticalAlignment.Center
        };
        textStack.SetSpacingMetric(ComponentMetricKeys.GapXs);
        textStack.Children.Add(CreateText(title, FontKeys.Normal, "Brush.TextPrimary"));
        textStack.Children.Add(CreateText(subtitle, FontKeys.Smaller, "Brush.TextTertiary", wrap: true));

        var toggle = new FxSwitch
        {
            IsChecked = initial,
            Size = GalvaRiaControlSize.Tiny,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Subscribed after the initializer sets IsChecked, so the initial value does not trigger a
        // save. A null IsChecked is passed on as false.
        toggle.IsCheckedChanged += (_, _) => onChanged(toggle.IsChecked == true);

        // The toggle is added first and docked right, because LastChildFill gives the remaining
        // width to the last child, the text stack.
        var row = new FxDockPanel { LastChildFill = true };
        DockPanel.SetDock(toggle, Dock.Right);
        toggle.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(toggle);
        row.Children.Add(textStack);
        return row;
    }

    private static FxTextBlock CreateText(
        string text,
        string fontSizeKey,
        string foregroundKey,
        FontWeight weight = FontWeight.Normal,
        bool wrap = false)
    {
        var tb = new FxTextBlock
        {
            Text = text,
            FontWeight = weight,
            TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap
        };
        tb.SetFontSizeKey(fontSizeKey);
        tb.SetForegroundKey(foregroundKey);
        return tb;
    }

    private static void ApplyUpgradeButtonVisualStyle(FxButton button)
    {
        button.UseHoverOverlay = true;
        // The theme keys listed after the callback are exactly the ones it reads, including the
        // shared transparent key used for all three borders.
        button.BindThemeTokens(() =>
        {
            button.NormalBackground = Themes.Brushes[UpgradeButtonBackgroundBrushKey];
            button.PressedBackground = Themes.Brushes[UpgradeButtonPressedBackgroundBrushKey];
            button.HoverBackground = Themes.Brushes[UpgradeButtonHoverOverlayBrushKey];
            button.NormalForeground = Themes.Brushes[UpgradeButtonForegroundBrushKey];
            button.HoverForeground = Themes.Brushes[UpgradeButtonForegroundBrushKey];
            button.NormalBorderBrush = Themes.Brushes["Brush.Transparent"];
            button.HoverBorderBrush = Themes.Brushes["Brush.Transparent"];
            button.PressedBorderBrush = Themes.Brushes["Brush.Transparent"];
        },
        UpgradeButtonBackgroundBrushKey,
        UpgradeButtonPressedBackgroundBrushKey,
        UpgradeButtonHoverOverlayBrushKey,
        UpgradeButtonForegroundBrushKey,
        "Brush.Transparent");
    }

    /// <summary>
    /// Trims the value and adds a lowercase v unless a v of either case is already there. Examples:
    /// "1.2.3" gives "v1.2.3", " V2.0 " gives "V2.0", and null or blank gives "v".
    /// </summary>
    private static string FormatVersion(string? version)
    {
        var value = (version ?? string.Empty).Trim();
        if (value.StartsWith('v') || value.StartsWith('V'))
        {
            return value;
        }
        return $"v{value}";
    }
}
