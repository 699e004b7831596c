/*
 * Keeps one fixed set of shell brushes in the application resources and recolors them from the
 * current theme's semantic brushes. A static table creates one transparent SolidColorBrush per
 * key. Each instance registers those same objects in Application.Resources. On construction and on
 * every ThemeChanged or TokenChanged from ThemeManager, it builds a palette from semantic keys,
 * writes only the Color of each brush, and then raises Refreshed. When a semantic brush is
 * missing, is not solid, or throws on lookup, the shell brush keeps its previous color. The static
 * GetBrush and GetColor read resources directly and fall back to the shared brushes in the same
 * way; Application.Current must exist before an instance is created.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Disposal only detaches the handlers and clears Refreshed. The ThemeManager captured in the
/// constructor is the one Dispose unsubscribes from, even if ThemeManager.Current has changed since
/// then.
/// </summary>
internal sealed class AiShellThemeResources : IDisposable
{
    /// <summary>
    /// Every key the class can serve must be listed here, because the stable brush table, the
    /// constructor and the fallback lookups only know keys from this array. The array must stay
    /// declared above StableShellBrushes: static field initializers run in text order, so
    /// CreateStableShellBrushes would otherwise iterate a null array and the type initializer would
    /// fail.
    /// </summary>
    private static readonly string[] ShellBrushResourceKeys =
    [
        RailBackgroundBrushKey,
        RailForegroundBrushKey,
        RailIconBrushKey,
        RailHoverBackgroundBrushKey,
        RailSelectedBackgroundBrushKey,
        RailSelectedHoverBackgroundBrushKey,
        RailSelectedForegroundBrushKey,
        RailSelectedIconBrushKey,
        RailSubItemSelectedBackgroundBrushKey,
        RailMoreChevronBrushKey,
        TitleBarHoverBackgroundBrushKey,
        RailToggleHoverBackgroundBrushKey,
        TitleBarPressedBackgroundBrushKey,
        TitleBarHoverIconBrushKey,
        TitleBarDisabledIconBrushKey,
        DefaultFocusBorderBrushKey,
        OffsetFocusBorderBrushKey,
        MenuBackgroundBrushKey,
        MenuBorderBrushKey,
        MenuForegroundBrushKey,
        MenuHighlightForegroundBrushKey,
        MenuHoverBackgroundBrushKey,
        MenuPressedBackgroundBrushKey,
        MenuPinForegroundBrushKey,
        MenuPinHoverBackgroundBrushKey,
        MenuPinHoverForegroundBrushKey,
        MenuPinnedForegroundBrushKey,
        MenuShadowBrushKey,
        MoreMenuBackgroundBrushKey,
        MoreMenuBorderBrushKey,
        MoreMenuForegroundBrushKey,
        MoreMenuHoverBrushKey,
        MoreMenuSelectedBrushKey,
        MoreMenuShadowBrushKey,
        LogoForegroundBrushKey,
        LogoDotBrushKey,
        LogoBadgeBrushKey,
        LogoBadgeGlyphBrushKey,
        WorkspaceTabActiveBackgroundBrushKey,
        WorkbenchPageBackgroundBrushKey,
        WorkbenchPageTabsBackgroundBrushKey,
        ContentCardBackgroundBrushKey,
        ContentCardBorderBrushKey,
        AccountMenuBackgroundBrushKey,
        AccountMenuBorderBrushKey,
        AccountMenuForegroundBrushKey,
        AccountMenuPrimaryTextBrushKey,
        AccountMenuMutedTextBrushKey,
        AccountMenuHoverBrushKey,
        AccountMenuSelectedBrushKey,
        AccountMenuDividerBrushKey,
        AccountMenuBadgeBrushKey,
        AccountMenuQuotaBorderBrushKey,
        AccountMenuQuotaHoverBorderBrushKey,
        AccountMenuQuotaStartBrushKey,
        AccountMenuQuotaEndBrushKey,
        AccountMenuQuotaGlowBlueBrushKey,
        AccountMenuQuotaGlowPurpleBrushKey,
        AccountMenuQuotaIconStartBrushKey,
        AccountMenuQuotaIconEndBrushKey,
        AccountMenuQuotaIconForegroundBrushKey,
        AccountMenuQuotaInsetShadowBrushKey,
        AccountMenuQuotaShadowBrushKey,
        AccountMenuQuotaHoverInsetShadowBrushKey,
        AccountMenuQuotaHoverShadowBrushKey,
        AccountMenuOuterShadowBrushKey
    ];

    /// <summary>
    /// Shared by all instances and by the static getters, so a second AiShellThemeResources
    /// registers and recolors the very same brush objects. Each brush starts Transparent until a
    /// Refresh writes a color.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SolidColorBrush> StableShellBrushes = CreateStableShellBrushes();
    /// <summary>
    /// A per-instance view of the shared brushes. ReadThemeColor reads previous colors from it, and
    /// Refresh writes new colors through it.
    /// </summary>
    private readonly Dictionary<string, SolidColorBrush> _brushes = new(StringComparer.Ordinal);
    private readonly ThemeManager _themeManager;
    private bool _disposed;

    internal const string RailBackgroundBrushKey = "Brush.AiShell.RailBackground";
    internal const string RailForegroundBrushKey = "Brush.AiShell.RailForeground";
    internal const string RailIconBrushKey = "Brush.AiShell.RailIcon";
    internal const string RailHoverBackgroundBrushKey = "Brush.AiShell.RailHover";
    internal const string RailSelectedBackgroundBrushKey = "Brush.AiShell.RailSelected";
    internal const string RailSelectedHoverBackgroundBrushKey = "Brush.AiShell.RailSelectedHover";
    internal const string RailSelectedForegroundBrushKey = "Brush.AiShell.RailSelectedForeground";
    internal const string RailSelectedIconBrushKey = "Brush.AiShell.RailSelectedIcon";
    internal const string RailSubItemSelectedBackgroundBrushKey = "Brush.AiShell.RailSubItemSelected";
    internal const string RailMoreChevronBrushKey = "Brush.AiShell.RailMoreChevron";
    internal const string TitleBarHoverBackgroundBrushKey = "Brush.AiShell.TitleBarHover";
    internal const string RailToggleHoverBackgroundBrushKey = "Brush.AiShell.RailToggleHover";
    internal const string TitleBarPressedBackgroundBrushKey = "Brush.AiShell.TitleBarPressed";
    internal const string TitleBarHoverIconBrushKey = "Brush.AiShell.TitleBarHoverIcon";
    internal const string TitleBarDisabledIconBrushKey = "Brush.AiShell.TitleBarDisabledIcon";
    internal const string DefaultFocusBorderBrushKey = "Brush.AiShell.FocusDefault";
    internal const string OffsetFocusBorderBrushKey = "Brush.AiShell.FocusOffset";
    internal const string MenuBackgroundBrushKey = "Brush.AiShell.MenuBackground";
    internal const string MenuBorderBrushKey = "Brush.AiShell.MenuBorder";
    internal const string MenuForegroundBrushKey = "Brush.AiShell.MenuForeground";
    internal const string MenuHighlightForegroundBrushKey = "Brush.AiShell.MenuHighlightForeground";
    internal const string MenuHoverBackgroundBrushKey = "Brush.AiShell.MenuHover";
    internal const string MenuPressedBackgroundBrushKey = "Brush.AiShell.MenuPressed";
    internal const string MenuPinForegroundBrushKey = "Brush.AiShell.MenuPinForeground";
    internal const string MenuPinHoverBackgroundBrushKey = "Brush.AiShell.MenuPinHover";
    internal const string MenuPinHoverForegroundBrushKey = "Brush.AiShell.MenuPinHoverForeground";
    internal const string MenuPinnedForegroundBrushKey = "Brush.AiShell.MenuPinnedForeground";
    internal const string MenuShadowBrushKey = "Brush.AiShell.MenuShadow";
    internal const string MoreMenuBackgroundBrushKey = "Brush.AiShell.MoreMenuBackground";
    internal const string MoreMenuBorderBrushKey = "Brush.AiShell.MoreMenuBorder";
    internal const string MoreMenuForegroundBrushKey = "Brush.AiShell.MoreMenuForeground";
    internal const string MoreMenuHoverBrushKey = "Brush.AiShell.MoreMenuHover";
    internal const string MoreMenuSelectedBrushKey = "Brush.AiShell.MoreMenuSelected";
    internal const string MoreMenuShadowBrushKey = "Brush.AiShell.MoreMenuShadow";
    internal const string LogoForegroundBrushKey = "Brush.AiShell.LogoForeground";
    internal const string LogoDotBrushKey = "Brush.AiShell.LogoDot";
    internal const string LogoBadgeBrushKey = "Brush.AiShell.LogoBadge";
    internal const string LogoBadgeGlyphBrushKey = "Brush.AiShell.LogoBadgeGlyph";
    internal const string WorkspaceTabActiveBackgroundBrushKey = "Brush.AiShell.WorkspaceTabActive";
    internal const string WorkbenchPageBackgroundBrushKey = "Brush.AiShell.WorkbenchPage";
    internal const string WorkbenchPageTabsBackgroundBrushKey = "Brush.AiShell.WorkbenchPageTabs";
    internal const string ContentCardBackgroundBrushKey = "Brush.AiShell.ContentCardBackground";
    internal const string ContentCardBorderBrushKey = "Brush.AiShell.ContentCardBorder";
    internal const string AccountMenuBackgroundBrushKey = "Brush.AiShell.AccountMenuBackground";
    internal const string AccountMenuBorderBrushKey = "Brush.AiShell.AccountMenuBorder";
    internal const string AccountMenuForegroundBrushKey = "Brush.AiShell.AccountMenuForeground";
    internal const string AccountMenuPrimaryTextBrushKey = "Brush.AiShell.AccountMenuPrimaryText";
    internal const string AccountMenuMutedTextBrushKey = "Brush.AiShell.AccountMenuMutedText";
    internal const string AccountMenuHoverBrushKey = "Brush.AiShell.AccountMenuHover";
    internal const string AccountMenuSelectedBrushKey = "Brush.AiShell.AccountMenuSelected";
    internal const string AccountMenuDividerBrushKey = "Brush.AiShell.AccountMenuDivider";
    internal const string AccountMenuBadgeBrushKey = "Brush.AiShell.AccountMenuBadge";
    internal const string AccountMenuQuotaBorderBrushKey = "Brush.AiShell.AccountMenuQuotaBorder";
    internal const string AccountMenuQuotaHoverBorderBrushKey = "Brush.AiShell.AccountMenuQuotaHoverBorder";
    internal const string AccountMenuQuotaStartBrushKey = "Brush.AiShell.AccountMenuQuotaStart";
    internal const string AccountMenuQuotaEndBrushKey = "Brush.AiShell.AccountMenuQuotaEnd";
    internal const string AccountMenuQuotaGlowBlueBrushKey = "Brush.AiShell.AccountMenuQuotaGlowBlue";
    internal const string AccountMenuQuotaGlowPurpleBrushKey = "Brush.AiShell.AccountMenuQuotaGlowPurple";
    internal const string AccountMenuQuotaIconStartBrushKey = "Brush.AiShell.AccountMenuQuotaIconStart";
    internal const string AccountMenuQuotaIconEndBrushKey = "Brush.AiShell.AccountMenuQuotaIconEnd";
    internal const string AccountMenuQuotaIconForegroundBrushKey = "Brush.AiShell.AccountMenuQuotaIconForeground";
    internal const string AccountMenuQuotaInsetShadowBrushKey = "Brush.AiShell.AccountMenuQuotaInsetShadow";
    internal const string AccountMenuQuotaShadowBrushKey = "Brush.AiShell.AccountMenuQuotaShadow";
    internal const string AccountMenuQuotaHoverInsetShadowBrushKey = "Brush.AiShell.AccountMenuQuotaHoverInsetShadow";
    internal const string AccountMenuQuotaHoverShadowBrushKey = "Brush.AiShell.AccountMenuQuotaHoverShadow";
    internal const string AccountMenuOuterShadowBrushKey = "Brush.AiShell.AccountMenuOuterShadow";

    public AiShellThemeResources()
    {
        Avalonia.Application application = Avalonia.Application.Current
                                           ?? throw new InvalidOperationException("创建 AI 外壳主题资源时 Application.Current 尚未初始化。");
        _themeManager = ThemeManager.Current;
        // Storing the same object under each key and later changing only its Color means anything
        // already holding the brush sees new colors without the resource entry being replaced.
        foreach (string key in ShellBrushResourceKeys)
        {
            SolidColorBrush brush = StableShellBrushes[key];
            _brushes.Add(key, brush);
            application.Resources[key] = brush;
        }
        // The first Refresh runs before the handlers are attached. On the UI thread it finishes
        // here, so the colors are set when construction returns. Off the UI thread it is posted,
        // and the brushes keep their previous colors (Transparent for a fresh table) until it
        // runs. Callers cannot subscribe to Refreshed before the constructor returns, so only a
        // posted first refresh can reach subscribers.
        Refresh();
        _themeManager.ThemeChanged += OnThemeOrTokenChanged;
        _themeManager.TokenChanged += OnThemeOrTokenChanged;
    }

    /// <summary>
    /// Raised on the UI thread once every palette key has its new color. Dispose removes all
    /// handlers.
    /// </summary>
    public event EventHandler? Refreshed;

    /// <summary>
    /// Returns the resolved resource unchanged when it is a solid brush. Anything else is logged
    /// and replaced by the shared brush for that key. This works before any instance exists, in
    /// which case the fallback is still Transparent. A key that does not resolve to a solid brush
    /// and is not in ShellBrushResourceKeys ends in InvalidOperationException from
    /// GetStableShellBrush.
    /// </summary>
    public static IBrush GetBrush(string key)
    {
        IBrush? brush = ResourceMap.FindResourceAs<IBrush>(key);
        if (brush is ISolidColorBrush)
        {
            return brush;
        }
        LogResourceFailure(key, brush is null
            ? "外壳画刷资源缺失或无法解析，保留上次有效颜色。"
            : $"外壳画刷资源类型 {brush.GetType().Name} 不受支持，保留上次有效颜色。");
        return GetStableShellBrush(key);
    }

    /// <summary>
    /// Uses the same lookup and fallback as GetBrush but returns a Color value, so the caller's
    /// copy will not follow later refreshes the way a held brush object does.
    /// </summary>
    public static Color GetColor(string key)
    {
        IBrush? brush = ResourceMap.FindResourceAs<IBrush>(key);
        if (brush is ISolidColorBrush solidBrush)
        {
            return solidBrush.Color;
        }
        LogResourceFailure(key, brush is null
            ? "外壳颜色资源缺失或无法解析，保留上次有效颜色。"
            : $"外壳颜色资源类型 {brush.GetType().Name} 无法转换为纯色，保留上次有效颜色。");
        return GetStableShellBrush(key).Color;
    }

    /// <summary>
    /// Calling Dispose more than once is harmless. A Refresh already posted to the dispatcher
    /// returns at its _disposed check. The brushes stay in Application.Resources with their last
    /// colors, and because they are shared, another live instance may keep recoloring them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _themeManager.ThemeChanged -= OnThemeOrTokenChanged;
        _themeManager.TokenChanged -= OnThemeOrTokenChanged;
        Refreshed = null;
    }

    private void OnThemeOrTokenChanged(object? sender, EventArgs e)
    {
        Refresh();
    }

    private void Refresh()
    {
        if (_disposed)
        {
            return;
        }
        // Theme events may arrive on any thread. Posting re-enters Refresh on the UI thread, where
        // Avalonia objects such as SolidColorBrush must be changed, and the _disposed check runs
        // again there.
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(Refresh);
            return;
        }
        // The whole palette is computed before any brush changes, so fallbacks inside
        // CreateSemanticPalette read the colors from the previous refresh rather than half-updated
        // ones. Each palette key must be registered in _brushes, or the indexer throws
        // KeyNotFoundException. Registered keys left out of the palette keep their color.
        foreach ((string key, Color color) in CreateSemanticPalette())
        {
            _brushes[key].Color = color;
        }
        Refreshed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads each semantic theme brush once and maps it onto several shell keys. A failed read
    /// yields the last color of the named shell brush instead. For example, if Brush.SurfaceHover
    /// is missing, hover becomes the current color of RailHoverBackgroundBrushKey. The title bar,
    /// menu and account menu hover keys then also keep that last rail hover color.
    /// </summary>
    private IReadOnlyDictionary<string, Color> CreateSemanticPalette()
    {
        Color background = ReadThemeColor("Brush.SurfacePrimary", RailBackgroundBrushKey);
        Color raised = ReadThemeColor("Brush.SurfaceSecondary", ContentCardBackgroundBrushKey);
        Color popup = ReadThemeColor("Brush.SurfaceTertiary", MenuBackgroundBrushKey);
        Color hover = ReadThemeColor("Brush.SurfaceHover", RailHoverBackgroundBrushKey);
        Color selected = ReadThemeColor("Brush.SurfaceActive", RailSelectedBackgroundBrushKey);
        Color selectedHover = ReadThemeColor("Brush.SurfaceQuaternary2", RailSelectedHoverBackgroundBrushKey);
        Color icon = ReadThemeColor("Brush.IconPrimary", MenuPinForegroundBrushKey);
        Color mutedIcon = ReadThemeColor("Brush.IconSecondary", RailIconBrushKey);
        Color activeIcon = ReadThemeColor("Brush.IconActive", RailSelectedIconBrushKey);
        Color disabled = ReadThemeColor("Brush.IconDisable", TitleBarDisabledIconBrushKey);
        Color text = ReadThemeColor("Brush.TextPrimary", RailSelectedForegroundBrushKey);
        Color muted = ReadThemeColor("Brush.TextSecondary", RailSelectedForegroundBrushKey);
        Color mutedForeground = ReadThemeColor("Brush.TextTertiary", RailForegroundBrushKey);
        Color brand = ReadThemeColor("Brush.TextBrand", MenuPinnedForegroundBrushKey);
        Color border = ReadThemeColor("Brush.Border12", MenuBorderBrushKey);
        Color activeBorder = ReadThemeColor("Brush.BorderActive", OffsetFocusBorderBrushKey);
        Color focus = ReadThemeColor("Brush.BorderBrand", DefaultFocusBorderBrushKey);
        Color shadow = ReadThemeColor("Brush.ShadowMd", MenuShadowBrushKey);
        // The remaining keys take one of these colors directly or are derived in the dictionary
        // below. WorkbenchPageBackground is fixed fully transparent. The card border is an opaque
        // blend. Several keys keep a color's RGB but set a fixed alpha, dropping the source
        // color's own alpha: AccountMenuQuotaGlowBlue uses focus's RGB at alpha 72, about 28%
        // opacity (72/255), and AccountMenuOuterShadow uses shadow's RGB at 153, which is 60%.
        // RailToggleHover reads Brush.SurfaceHover a second time, but falls back to its own
        // previous color.
        Color menuHover = ReadThemeColor("Brush.Interactive.HoverSurface", MoreMenuHoverBrushKey);

        // 语义 token 与外壳专属画刷键解耦；UI 资源缺失时沿用外壳画刷的上次有效颜色。
        return new Dictionary<string, Color>(StringComparer.Ordinal)
        {
            [RailBackgroundBrushKey] = background,
            [RailForegroundBrushKey] = mutedForeground,
            [RailIconBrushKey] = mutedForeground,
            [RailHoverBackgroundBrushKey] = hover,
            [RailSelectedBackgroundBrushKey] = selected,
            [RailSelectedHoverBackgroundBrushKey] = selectedHover,
            [RailSelectedForegroundBrushKey] = muted,
            [RailSelectedIconBrushKey] = icon,
            [RailSubItemSelectedBackgroundBrushKey] = selected,
            [RailMoreChevronBrushKey] = mutedIcon,
            [TitleBarHoverBackgroundBrushKey] = hover,
            [RailToggleHoverBackgroundBrushKey] = ReadThemeColor("Brush.SurfaceHover", RailToggleHoverBackgroundBrushKey),
            [TitleBarPressedBackgroundBrushKey] = selected,
            [TitleBarHoverIconBrushKey] = activeIcon,
            [TitleBarDisabledIconBrushKey] = disabled,
            [DefaultFocusBorderBrushKey] = focus,
            [OffsetFocusBorderBrushKey] = activeBorder,
            [MenuBackgroundBrushKey] = popup,
            [MenuBorderBrushKey] = border,
            [MenuForegroundBrushKey] = muted,
            [MenuHighlightForegroundBrushKey] = text,
            [MenuHoverBackgroundBrushKey] = hover,
            [MenuPressedBackgroundBrushKey] = selected,
            [MenuPinForegroundBrushKey] = icon,
            [MenuPinHoverBackgroundBrushKey] = selectedHover,
            [MenuPinHoverForegroundBrushKey] = text,
            [MenuPinnedForegroundBrushKey] = brand,
            [MenuShadowBrushKey] = shadow,
            [MoreMenuBackgroundBrushKey] = popup,
            [MoreMenuBorderBrushKey] = border,
            [MoreMenuForegroundBrushKey] = muted,
            [MoreMenuHoverBrushKey] = menuHover,
            [MoreMenuSelectedBrushKey] = selected,
            [MoreMenuShadowBrushKey] = shadow,
            [LogoForegroundBrushKey] = text,
            [LogoDotBrushKey] = muted,
            [LogoBadgeBrushKey] = text,
            [LogoBadgeGlyphBrushKey] = background,
            [WorkspaceTabActiveBackgroundBrushKey] = selected,
            [WorkbenchPageBackgroundBrushKey] = Color.FromArgb(0, 0, 0, 0),
            [WorkbenchPageTabsBackgroundBrushKey] = popup,
            [ContentCardBackgroundBrushKey] = raised,
            [ContentCardBorderBrushKey] = CompositeOutline(ReadThemeColor("Brush.Divider08", ContentCardBorderBrushKey), background),
            [AccountMenuBackgroundBrushKey] = popup,
            [AccountMenuBorderBrushKey] = border,
            [AccountMenuForegroundBrushKey] = muted,
            [AccountMenuPrimaryTextBrushKey] = text,
            [AccountMenuMutedTextBrushKey] = muted,
            [AccountMenuHoverBrushKey] = hover,
            [AccountMenuSelectedBrushKey] = selected,
            [AccountMenuDividerBrushKey] = border,
            [AccountMenuBadgeBrushKey] = selected,
            [AccountMenuQuotaBorderBrushKey] = activeBorder,
            [AccountMenuQuotaHoverBorderBrushKey] = focus,
            [AccountMenuQuotaStartBrushKey] = raised,
            [AccountMenuQuotaEndBrushKey] = popup,
            [AccountMenuQuotaGlowBlueBrushKey] = Color.FromArgb(72, focus.R, focus.G, focus.B),
            [AccountMenuQuotaGlowPurpleBrushKey] = Color.FromArgb(72, brand.R, brand.G, brand.B),
            [AccountMenuQuotaIconStartBrushKey] = Color.FromArgb(36, focus.R, focus.G, focus.B),
            [AccountMenuQuotaIconEndBrushKey] = Color.FromArgb(24, brand.R, brand.G, brand.B),
            [AccountMenuQuotaIconForegroundBrushKey] = text,
            [AccountMenuQuotaInsetShadowBrushKey] = Color.FromArgb(20, focus.R, focus.G, focus.B),
            [AccountMenuQuotaShadowBrushKey] = Color.FromArgb(38, background.R, background.G, background.B),
            [AccountMenuQuotaHoverInsetShadowBrushKey] = Color.FromArgb(18, focus.R, focus.G, focus.B),
            [AccountMenuQuotaHoverShadowBrushKey] = Color.FromArgb(38, focus.R, focus.G, focus.B),
            [AccountMenuOuterShadowBrushKey] = Color.FromArgb(153, shadow.R, shadow.G, shadow.B)
        };
    }

    /// <summary>
    /// Flattens a translucent stroke over the backdrop into one opaque color. Each channel is the
    /// alpha-weighted average, and adding 127 rounds to the nearest value. For example, stroke R
    /// 255 at A 20 over backdrop R 0 gives (5100 + 0 + 127) / 255 = 20. The numerator never exceeds
    /// 255 * 255 + 127 = 65152, so the result always fits a byte. A = 255 returns the stroke RGB
    /// and A = 0 returns the backdrop. The backdrop's alpha is ignored, and the result always has
    /// alpha 255.
    /// </summary>
    private static Color CompositeOutline(Color stroke, Color backdrop)
    {
        byte Blend(byte foreground, byte background)
            => (byte)((foreground * stroke.A + background * (255 - stroke.A) + 127) / 255);
        return Color.FromRgb(Blend(stroke.R, backdrop.R), Blend(stroke.G, backdrop.G), Blend(stroke.B, backdrop.B));
    }

    /// <summary>
    /// An exception from the lookup is caught and logged as well, so one failing token does not
    /// abort building the palette. In every failure case the result is the fallback shell brush's
    /// current color, which is Transparent before the first successful refresh. The fallback key
    /// must be registered in _brushes, or the indexer throws outside the try.
    /// </summary>
    private Color ReadThemeColor(string key, string fallbackShellBrushKey)
    {
        try
        {
            IBrush? brush = ResourceMap.FindResourceAs<IBrush>(key);
            if (brush is ISolidColorBrush solidBrush)
            {
                return solidBrush.Color;
            }
            LogResourceFailure(key, brush is null
                ? $"外壳语义画刷缺失或无法解析，沿用 {fallbackShellBrushKey} 的上次有效颜色。"
                : $"外壳语义画刷类型 {brush.GetType().Name} 不可转换为纯色，沿用 {fallbackShellBrushKey} 的上次有效颜色。");
        }
        catch (Exception exception)
        {
            LogResourceFailure(key, $"外壳语义画刷读取失败（{exception.GetType().Name}），沿用 {fallbackShellBrushKey} 的上次有效颜色。");
        }
        return _brushes[fallbackShellBrushKey].Color;
    }

    /// <summary>
    /// The table holds only keys from ShellBrushResourceKeys, so this throws for any other key. By
    /// then, GetBrush or GetColor has already logged the lookup failure.
    /// </summary>
    private static SolidColorBrush GetStableShellBrush(string key)
    {
        if (StableShellBrushes.TryGetValue(key, out SolidColorBrush? brush))
        {
            return brush;
        }
        throw new InvalidOperationException($"未注册的 AI 外壳主题画刷键：{key}");
    }

    /// <summary>
    /// TryAdd ignores a repeated key in the array, so a duplicate yields one brush here, but the
    /// constructor's Dictionary.Add would then throw ArgumentException.
    /// </summary>
    private static ConcurrentDictionary<string, SolidColorBrush> CreateStableShellBrushes()
    {
        ConcurrentDictionary<string, SolidColorBrush> brushes = new(StringComparer.Ordinal);
        foreach (string key in ShellBrushResourceKeys)
        {
            brushes.TryAdd(key, new SolidColorBrush(Colors.Transparent));
        }
        return brushes;
    }

    /// <summary>
    /// Nothing suppresses repeats: a missing or non-solid token is logged again on every refresh
    /// and on every static getter call that hits it.
    /// </summary>
    private static void LogResourceFailure(string key, string detail)
    {
        try
        {
            LogHelper.Quote.LogWarn($"[AiShellThemeResources] {detail} key={key}");
        }
        catch
        {
            // 日志失败不影响颜色兜底。
        }
    }
}
