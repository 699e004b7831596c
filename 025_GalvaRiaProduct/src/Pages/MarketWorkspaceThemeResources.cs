/*
 * Keeps one fixed set of brush objects for the market workspace and rewrites their colours from
 * the current theme when created and on every theme or token change. Callers can hold the same
 * brush instances and see the new colours, and can listen to Refreshed to react once a full pass
 * has finished. Refreshes that arrive off the UI thread are re-posted to it. A missing theme key
 * throws instead of leaving a colour stale.
 */
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;
using System;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 行情工作区从单一语义主题快照读取固定画面色彩，避免旧的两套深浅绿色继续散落。
/// </summary>
internal sealed class MarketWorkspaceThemeResources : IDisposable
{
    private readonly ThemeManager _themeManager;
    private bool _disposed;

    public event EventHandler? Refreshed;
    /// <summary>
    /// Every brush starts transparent, and the instance is never replaced; only its Color is
    /// changed by Set.
    /// </summary>
    public SolidColorBrush WorkspaceCanvasBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StockPanelBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush CategoryPlaceholderBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush CategoryContentBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusBarBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusBarBorderBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusEntryTextBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusClockTextBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusAccountTextBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusAccountHoverBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush NavigationPrimaryBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush NavigationDividerBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush NavigationSelectedBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush NavigationSelectedBackgroundBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush NavigationHoverBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusIndexNameBrush { get; } = new(Colors.Transparent);
    public SolidColorBrush StatusTurnoverBrush { get; } = new(Colors.Transparent);

    public MarketWorkspaceThemeResources()
    {
        // The manager is captured once so that Dispose unsubscribes from the same instance it
        // subscribed to.
        _themeManager = ThemeManager.Current;
        // The brushes are filled before the events are subscribed. If the object is built off the
        // UI thread, this refresh is only posted, so the brushes stay transparent until that
        // posted call runs.
        Refresh();
        _themeManager.ThemeChanged += OnThemeOrTokenChanged;
        _themeManager.TokenChanged += OnThemeOrTokenChanged;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _themeManager.ThemeChanged -= OnThemeOrTokenChanged;
        _themeManager.TokenChanged -= OnThemeOrTokenChanged;
        // Clearing the event drops every listener, so no later refresh can reach them.
        Refreshed = null;
    }

    private void OnThemeOrTokenChanged(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        // This check also stops a refresh that was posted before Dispose and runs afterwards.
        if (_disposed) return;
        if (!Dispatcher.UIThread.CheckAccess())
        {
            // The posted call re-enters Refresh on the UI thread, where the disposed check and the
            // thread check run again.
            Dispatcher.UIThread.Post(Refresh);
            return;
        }
        // A key that is missing, or that is not a SolidColorBrush, throws. The exception leaves
        // Refresh partway, and Refreshed is not raised for that pass.
        static Color ReadThemeColor(string key)
            => ResourceMap.FindResourceAs<SolidColorBrush>(key)?.Color
               ?? throw new InvalidOperationException($"解析行情工作区语义颜色失败：{key}");
        Set(WorkspaceCanvasBrush, ReadThemeColor("Brush.SurfacePrimary"));
        Set(StockPanelBrush, ReadThemeColor("Brush.SurfaceSecondary"));
        // 占位层改为真实透明，背景图由统一模糊遮罩完全接管视觉层。
        Set(CategoryPlaceholderBrush, Colors.Transparent);
        Set(CategoryContentBrush, Colors.Transparent);
        Set(StatusBarBrush, ReadThemeColor("Brush.SurfacePrimary"));
        Set(StatusBarBorderBrush, ReadThemeColor("Brush.Divider12"));
        Set(StatusEntryTextBrush, ReadThemeColor("Brush.TextSecondary"));
        Set(StatusClockTextBrush, ReadThemeColor("Brush.TextTertiary"));
        Set(StatusAccountTextBrush, ReadThemeColor("Brush.TextBrand"));
        Set(StatusAccountHoverBrush, ReadThemeColor("Brush.TextHover"));
        // 整个工作区导航区都使用 SurfacePrimary；品牌色只进入选中状态。
        Set(NavigationPrimaryBrush, ReadThemeColor("Brush.SurfacePrimary"));
        Set(NavigationDividerBrush, ReadThemeColor("Brush.Divider12"));
        Set(NavigationSelectedBrush, ReadThemeColor("Brush.BrandPrimary"));
        // 选中态由左侧品牌色条表达，背景不再额外叠加灰色胶囊。
        Set(NavigationSelectedBackgroundBrush, Colors.Transparent);
        Set(NavigationHoverBrush, ReadThemeColor("Brush.SurfaceHover"));
        Set(StatusIndexNameBrush, ReadThemeColor("Brush.TextSecondary"));
        Set(StatusTurnoverBrush, ReadThemeColor("Brush.BrandPrimary"));
        // The event is raised only after every brush has been set, so listeners never see a
        // half-updated set of colours.
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The colour is changed in place rather than creating a new brush, so references that callers
    /// already hold stay valid.
    /// </summary>
    private static void Set(SolidColorBrush brush, Color color) => brush.Color = color;
}
