/*
 * Wraps Avalonia's ThemeVariantScope so a subtree either follows the global ThemeManager or pins
 * one registered theme. RefreshThemeScope handles both cases and runs at construction, whenever
 * ThemeId changes, and on each global ThemeChanged while the control is attached and ThemeId is
 * blank. When ThemeId resolves to a theme, that theme's resources are merged into Resources and
 * its variant is requested; otherwise only the :theme-* pseudo-classes are set, taken from the
 * global current theme.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Styling;
using Avalonia.Threading;

namespace GalvaRia.UI;

/// <summary>
/// GalvaRia theme scope control.
/// 当不设置 ThemeId 时，它就是一个纯 ThemeVariantScope。
/// 设置 ThemeId 后，它才会额外注入整套 TH / Control 资源。
/// </summary>
public class FxThemeVariantScope : ThemeVariantScope
{
    /// <summary>
    /// UpdateThemePseudoClasses sets these pseudo-classes: the dark and light pair follow the theme
    /// variant, and the rest follow the theme Id.
    /// </summary>
    private const string PseudoThemeDark = ":theme-dark";
    private const string PseudoThemeLight = ":theme-light";
    private const string PseudoThemeClassic = ":theme-classic";
    private const string PseudoThemeFresh = ":theme-fresh";
    private const string PseudoThemeBlueBlack = ":theme-blue-black";
    private const string PseudoThemeTradingGreen = ":theme-trading-green";
    private const string PseudoThemeNeutralGray = ":theme-neutral-gray";

    public static readonly StyledProperty<string?> ThemeIdProperty =
        AvaloniaProperty.Register<FxThemeVariantScope, string?>(nameof(ThemeId));

    static FxThemeVariantScope()
    {
        // A class handler, so every instance refreshes on any ThemeId change, including a change
        // back to null, which removes injected resources.
        ThemeIdProperty.Changed.AddClassHandler<FxThemeVariantScope>((scope, _) => scope.RefreshThemeScope());
    }

    /// <summary>
    /// The provider this control merged into Resources, kept so the next refresh removes exactly
    /// that entry; null when nothing is injected.
    /// </summary>
    private IResourceProvider? _themeResources;
    /// <summary>
    /// Makes start and stop idempotent, so the handler is attached to ThemeChanged at most once.
    /// </summary>
    private bool _isListeningThemeChanges;

    public FxThemeVariantScope()
    {
        FxComponentThemeBinder.Bind(this, "avalonia.layout");
        AttachedToVisualTree += (_, _) => StartGlobalThemeTracking();
        DetachedFromVisualTree += (_, _) => StopGlobalThemeTracking();
        RefreshThemeScope();
    }

    public string? ThemeId
    {
        get => GetValue(ThemeIdProperty);
        set => SetValue(ThemeIdProperty, value);
    }

    private void RefreshThemeScope()
    {
        // The previously injected provider is dropped first so repeated refreshes never stack
        // copies of theme resources.
        if (Resources is not null && _themeResources is not null)
        {
            Resources.MergedDictionaries.Remove(_themeResources);
            _themeResources = null;
        }

        var hasExplicitThemeId = !string.IsNullOrWhiteSpace(ThemeId);
        var definition = hasExplicitThemeId ? ResolveThemeDefinition(ThemeId) : null;

        // 未显式指定 ThemeId 时，跟随全局 ThemeManager 的 CurrentThemeId。
        // 这样通过 ThemeManager 切换全局主题后，
        // 当前所有使用本控件的窗口也能同步刷新。
        if (!hasExplicitThemeId || definition is null)
        {
            // An unmatched ThemeId also takes this path: for example, "Missing" resolves to null,
            // so the scope inherits the parent variant, injects nothing and shows the global
            // theme's pseudo-classes.
            RequestedThemeVariant = ThemeVariant.Default;
            UpdateThemePseudoClasses(ResolveThemeDefinition(ThemeManager.Current.CurrentThemeId));
            return;
        }

        RequestedThemeVariant = definition?.RequestedThemeVariant ?? ThemeVariant.Default;

        if (definition is not null)
        {
            Resources ??= new ResourceDictionary();
            _themeResources = CreateThemeProvider(definition);
            // Inserted at index 0, ahead of any dictionaries already merged into Resources.
            Resources.MergedDictionaries.Insert(0, _themeResources);
        }

        UpdateThemePseudoClasses(definition);
    }

    private void StartGlobalThemeTracking()
    {
        if (_isListeningThemeChanges)
        {
            return;
        }

        ThemeManager.Current.ThemeChanged += OnGlobalThemeChanged;
        _isListeningThemeChanges = true;
    }

    private void StopGlobalThemeTracking()
    {
        if (!_isListeningThemeChanges)
        {
            return;
        }

        ThemeManager.Current.ThemeChanged -= OnGlobalThemeChanged;
        _isListeningThemeChanges = false;
    }

    private void OnGlobalThemeChanged(object? sender, EventArgs e)
    {
        // A pinned ThemeId ignores global switches, so only scopes that follow ThemeManager
        // refresh.
        if (!string.IsNullOrWhiteSpace(ThemeId))
        {
            return;
        }

        // ThemeChanged may be raised off the UI thread, and the refresh touches properties and
        // resources, so the call is posted to the UI thread when needed.
        if (Dispatcher.UIThread.CheckAccess())
        {
            RefreshThemeScope();
        }
        else
        {
            Dispatcher.UIThread.Post(RefreshThemeScope);
        }
    }

    private void UpdateThemePseudoClasses(ThemeDefinition? definition)
    {
        // For example, a definition with Id "ThemeFresh" and a Dark variant sets :theme-dark and
        // :theme-fresh and clears the other five.
        var variant = definition?.RequestedThemeVariant ?? ThemeVariant.Default;
        PseudoClasses.Set(PseudoThemeDark, variant == ThemeVariant.Dark);
        PseudoClasses.Set(PseudoThemeLight, variant == ThemeVariant.Light);
        PseudoClasses.Set(
            PseudoThemeClassic,
            string.Equals(definition?.Id, "ThemeClassic", StringComparison.OrdinalIgnoreCase));
        PseudoClasses.Set(
            PseudoThemeFresh,
            string.Equals(definition?.Id, "ThemeFresh", StringComparison.OrdinalIgnoreCase));
        PseudoClasses.Set(
            PseudoThemeBlueBlack,
            string.Equals(definition?.Id, "ThemeBlueBlack", StringComparison.OrdinalIgnoreCase));
        PseudoClasses.Set(
            PseudoThemeTradingGreen,
            string.Equals(definition?.Id, "ThemeTradingGreen", StringComparison.OrdinalIgnoreCase));
        PseudoClasses.Set(
            PseudoThemeNeutralGray,
            string.Equals(definition?.Id, "ThemeNeutralGray", StringComparison.OrdinalIgnoreCase));
    }

    private static ThemeDefinition? ResolveThemeDefinition(string? themeId)
    {
        if (string.IsNullOrWhiteSpace(themeId))
        {
            return null;
        }

        // Matching is case-insensitive, and if Ids are duplicated the first registered theme wins.
        return ThemeManager.Current.RegisteredThemes.FirstOrDefault(theme =>
            string.Equals(theme.Id, themeId, StringComparison.OrdinalIgnoreCase));
    }

    private static IResourceProvider CreateThemeProvider(ThemeDefinition definition)
    {
        // File URIs are loaded immediately and must produce a ResourceDictionary, otherwise an
        // InvalidOperationException is thrown; any other URI goes to a ResourceInclude with no
        // base URI, which resolves Source itself.
        if (definition.ResourceUri.IsFile)
        {
            if (AvaloniaXamlLoader.Load(definition.ResourceUri) is ResourceDictionary resourceDictionary)
            {
                return resourceDictionary;
            }

            throw new InvalidOperationException($"主题文件未能加载为 ResourceDictionary: {definition.ResourceUri}");
        }

        return new ResourceInclude((Uri?)null)
        {
            Source = definition.ResourceUri
        };
    }
}
