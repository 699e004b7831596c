/*
 * Static lookup tables and small helpers for the component library panel. The tables cover the
 * order of variant visual states, font-weight choices, icon categories and their keyword lists,
 * surface/foreground test pairs, and grouped metric keys. The timer handlers stop their timer
 * before doing their work, so each start of a timer leads to at most one refresh or flush.
 * Rollback, release trimming, diagnostics and changed-key reporting read and update the panel's
 * shared history stacks, release records and appearance settings. The control factories return
 * small themed controls, and resource keys are gathered by walking the application resources and
 * their merged dictionaries.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Controls.Templates;
using Avalonia.Threading;
using System.ComponentModel;
using GalvaRia.UI;
using GalvaRia.Business.Appearance;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Fixed listing order of variant visual states: Default comes first, the active states follow
    /// the interaction states, and Disabled is last.
    /// </summary>
    private static readonly ComponentVariantVisualState[] ComponentVariantVisualStateOrder =
    [
        ComponentVariantVisualState.Default,
        ComponentVariantVisualState.PointerOver,
        ComponentVariantVisualState.Pressed,
        ComponentVariantVisualState.Focus,
        ComponentVariantVisualState.Active,
        ComponentVariantVisualState.ActivePointerOver,
        ComponentVariantVisualState.Error,
        ComponentVariantVisualState.Disabled
    ];

    /// <summary>
    /// Display labels paired with the four font-weight keys, from lightest to heaviest.
    /// </summary>
    private static readonly IReadOnlyList<BasicMetricChoiceDefinition> FontWeightMetricChoices =
    [
        new("常规字重", FontWeightKeys.Normal),
        new("中等字重", FontWeightKeys.Medium),
        new("半粗字重", FontWeightKeys.SemiBold),
        new("加粗字重", FontWeightKeys.Bold)
    ];

    /// <summary>
    /// Icon categories in display order, with Other as the final entry.
    /// </summary>
    private static readonly IconCategory[] IconCategories =
    [
        IconCategory.CommonFill,
        IconCategory.CustomWidget,
        IconCategory.Navigation,
        IconCategory.Status,
        IconCategory.Action,
        IconCategory.Finance,
        IconCategory.Data,
        IconCategory.Special,
        IconCategory.Other
    ];

    /// <summary>
    /// Entries keep their trailing separators as written ("up_", "view-", "to-"), so any substring
    /// match against them also needs the separator.
    /// </summary>
    private static readonly string[] NavigationKeywords =
    [
        "arrow", "back", "forward", "left", "right", "up_", "down_", "top", "bottom",
        "collapse", "expand", "menu", "ellipsis", "view-", "compass", "to-"
    ];

    private static readonly string[] StatusKeywords =
    [
        "success", "error", "info", "warning", "help", "alert", "verified",
        "visibility", "lock", "thumb", "like", "fire", "face", "bell", "disabled"
    ];

    private static readonly string[] ActionKeywords =
    [
        "add", "close", "edit", "delete", "remove", "search", "share", "send", "refresh",
        "sync", "undo", "cut", "pause", "play", "message", "chat", "link", "report",
        "mic", "speaker", "scan", "overflow", "sliders", "funnel"
    ];

    private static readonly string[] FinanceKeywords =
    [
        "bank-card", "cny", "buy", "grid-trade", "property-safety", "trade-rule", "stop-loss",
        "account", "user", "users"
    ];

    private static readonly string[] DataKeywords =
    [
        "analytics", "pie-chart", "bar-chart", "line-chart", "metric", "calendar", "table", "log",
        "file", "folder"
    ];

    /// <summary>
    /// Upper bound for numeric order previews, written as a decimal literal.
    /// </summary>
    private static readonly decimal OrderNumericPreviewMaxValue = 999999m;

    /// <summary>
    /// Each surface background ref is paired with a foreground ref of a different hue at the same
    /// 100 step.
    /// </summary>
    private static readonly (string BackgroundRef, string ForegroundRef)[] SurfaceBackgroundTestRefs =
    [
        ("color.surface.brand", "color.red.100"),
        ("color.surface.primary", "color.green.100"),
        ("color.surface.secondary", "color.blue.100"),
        ("color.surface.tertiary", "color.yellow.100"),
        ("color.surface.quaternary", "color.purple.100"),
        ("color.surface.quinary", "color.cyan.100"),
        ("color.surface.inverse", "color.orange.100"),
        ("color.surface.hover", "color.pink.100"),
        ("color.surface.active", "color.cobalt.100")
    ];

    /// <summary>
    /// Mixes literal duration keys with the radius, border and shadow constants from
    /// ComponentMetricKeys.
    /// </summary>
    private static readonly string[] AppearanceMetricKeys =
    [
        "duration.fast",
        "duration.normal",
        "duration.moderate",
        "duration.overlay",
        "duration.slow",
        "duration.pulse",
        ComponentMetricKeys.RadiusXs,
        ComponentMetricKeys.RadiusSm,
        ComponentMetricKeys.RadiusMd,
        ComponentMetricKeys.RadiusLg,
        ComponentMetricKeys.RadiusFull,
        ComponentMetricKeys.BorderXs,
        ComponentMetricKeys.BorderSm,
        ComponentMetricKeys.BorderMd,
        ComponentMetricKeys.ShadowSmOffsetY,
        ComponentMetricKeys.ShadowSmBlur,
        ComponentMetricKeys.ShadowSmOpacity,
        ComponentMetricKeys.ShadowMdOffsetY,
        ComponentMetricKeys.ShadowMdBlur,
        ComponentMetricKeys.ShadowMdOpacity,
        ComponentMetricKeys.ShadowLgOffsetY,
        ComponentMetricKeys.ShadowLgBlur,
        ComponentMetricKeys.ShadowLgOpacity
    ];

    /// <summary>
    /// Padding, margin and gap keys, each group ordered from smallest to largest.
    /// </summary>
    private static readonly string[] LayoutMetricKeys =
    [
        ComponentMetricKeys.PaddingNone,
        ComponentMetricKeys.PaddingXxs,
        ComponentMetricKeys.PaddingXs,
        ComponentMetricKeys.PaddingSm,
        ComponentMetricKeys.PaddingMd,
        ComponentMetricKeys.PaddingLg,
        ComponentMetricKeys.MarginNone,
        ComponentMetricKeys.MarginXs,
        ComponentMetricKeys.MarginSm,
        ComponentMetricKeys.MarginMd,
        ComponentMetricKeys.MarginLg,
        ComponentMetricKeys.GapXs,
        ComponentMetricKeys.GapSm,
        ComponentMetricKeys.GapMd,
        ComponentMetricKeys.GapLg
    ];

    /// <summary>
    /// Font-size literals, then line-height keys, then the same four font-weight keys used in
    /// FontWeightMetricChoices.
    /// </summary>
    private static readonly string[] TypographyMetricKeys =
    [
        "font-size.xxs",
        "font-size.xs",
        "font-size.sm",
        "font-size.md",
        "font-size.lg",
        "font-size.display",
        LineHeightKeys.Height10,
        LineHeightKeys.Height12,
        LineHeightKeys.Height14,
        LineHeightKeys.Height15,
        LineHeightKeys.Height16,
        LineHeightKeys.Height18,
        LineHeightKeys.Height20,
        LineHeightKeys.Height24,
        LineHeightKeys.Height36,
        FontWeightKeys.Normal,
        FontWeightKeys.Medium,
        FontWeightKeys.SemiBold,
        FontWeightKeys.Bold
    ];

    /// <summary>
    /// BuildContent is invoked to create the tab's control, rather than the control being stored up
    /// front.
    /// </summary>
    private readonly record struct BasicComponentTabDefinition(
        string Header,
        Func<Control> BuildContent);

    private sealed partial record BasicComponentVariantOption(
        string DisplayName,
        string ComponentKey,
        Func<bool, Control>? BuildPreview,
        IReadOnlyList<BasicColorEditorDefinition>? ColorEditors,
        IReadOnlyList<BasicMetricEditorDefinition>? MetricEditors,
        string? GroupName = null,
        string? TreeDisplayName = null,
        bool SupportsTextVariant = false,
        string? SubGroupName = null,
        Func<bool, Control>? BuildComboBoxPreview = null,
        Func<bool, Control>? BuildListBoxPreview = null,
        Func<bool, Control>? BuildContextMenuPreview = null,
        Func<Action, Control>? BuildCustomPanel = null);

    /// <summary>
    /// Adds every string key that starts with the prefix (case-insensitive) to the caller's set,
    /// including keys found in merged dictionaries at any depth.
    /// </summary>
    private static void CollectKeysRecursive(
        IResourceDictionary dictionary,
        string prefix,
        ISet<string> keys)
    {
        foreach (var key in dictionary.Keys)
        {
            // Non-string keys are skipped, so typed resource keys never reach the set.
            if (key is string stringKey &&
                stringKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                // Because the target is a set, a key defined in several dictionaries is kept only
                // once.
                keys.Add(stringKey);
            }
        }

        foreach (var mergedDictionary in dictionary.MergedDictionaries)
        {
            // Merged entries that are not IResourceDictionary are not walked.
            if (mergedDictionary is IResourceDictionary nested)
            {
                CollectKeysRecursive(nested, prefix, keys);
            }
        }
    }

    /// <summary>
    /// Defers the work to SchedulePreviewRefresh instead of refreshing at once.
    /// </summary>
    private void OnPreviewSourceChanged(object? sender, EventArgs e)
    {
        SchedulePreviewRefresh();
    }

    /// <summary>
    /// Unsubscribes the token handler and stops both timers, so no tick runs against a detached
    /// panel, then discards the runtime preview overrides.
    /// </summary>
    private void OnPanelDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        ThemeManager.Current.TokenChanged -= _tokenChangedHandler;
        _previewRefreshTimer.Stop();
        _colorPersistTimer.Stop();
        DiscardRuntimePreviewOverrides();
    }

    private void OnPreviewRefreshTimerTick(
        object? sender,
        EventArgs e)
    {
        // The timer is stopped first so the refresh happens once per scheduling instead of on
        // every interval.
        _previewRefreshTimer.Stop();
        // The false argument is passed through to RefreshCurrentContentTab unchanged.
        RefreshCurrentContentTab(false);
    }

    private void OnColorPersistTimerTick(object? sender, EventArgs e)
    {
        // Same one-shot pattern as the preview timer: stop, then flush the pending color
        // overrides.
        _colorPersistTimer.Stop();
        FlushPendingColorOverrides();
    }

    private async System.Threading.Tasks.Task<string?> ShowColorPickerAsync(string? currentColor)
    {
        // Returns null when the top level is missing or is not a Window, because the modal dialog
        // needs a Window as its owner.
        var window = TopLevel.GetTopLevel(this) as Window;
        if (window == null) return null;

        var dialog = new ColorSelectionWindow(currentColor);
        return await dialog.ShowDialog<string?>(window);
    }

    private void RollbackLatestThemeRelease()
    {
        var latestRelease = GetLatestThemeRelease();
        // No-op when there is no release or while the editor is refreshing.
        if (latestRelease == null || _isRefreshingEditor)
        {
            return;
        }

        // Snapshots are taken before and after the restore so the change can be recorded as one
        // undo step.
        var current = CaptureWorkbenchSnapshot();
        RestoreWorkbenchSnapshot(latestRelease.Snapshot);
        var restored = CaptureWorkbenchSnapshot();
        // An undo entry is pushed only when the fingerprints differ. Restoring a release that
        // equals the current state leaves the history untouched.
        if (CreateSnapshotFingerprint(current) != CreateSnapshotFingerprint(restored))
        {
            _undoStack.Push(new WorkbenchHistoryEntry($"回滚到 {latestRelease.VersionId}", current, restored));
            TrimHistoryStack(_undoStack);
            // A new undo entry starts a new branch of history, so redo entries no longer apply.
            _redoStack.Clear();
        }
        // The toolbar is rebuilt even when nothing changed.
        _toolbarHost.Content = BuildToolbar();
    }

    private void TrimThemeReleaseRecords(string themeId)
    {
        // Keeps the newest MaxThemeReleaseRecords entries for themeId, matched case-insensitively.
        // For example, with a limit of 5 and 7 matching records, the 2 oldest are dropped. Records
        // of other themes are untouched.
        var dropped = _themeReleaseRecords
            .Where(item => string.Equals(item.ThemeId, themeId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.CreatedAt)
            .Skip(MaxThemeReleaseRecords)
            .ToArray();
        foreach (var record in dropped)
        {
            _themeReleaseRecords.Remove(record);
        }
    }

    private IReadOnlyList<TokenDiagnosticItem> GetCurrentPublishDiagnostics()
    {
        // No selected token means no diagnostics. An empty array is returned rather than null.
        if (string.IsNullOrWhiteSpace(_selectedPreviewTokenName))
        {
            return Array.Empty<TokenDiagnosticItem>();
        }

        var snapshot = BuildTokenPreviewSnapshot(_selectedPreviewTokenName, _selectedPreviewTokenDescription);
        return BuildTokenDiagnostics(snapshot);
    }

    /// <summary>
    /// Classification relies on the Level text containing the marker "风险". The warning check below
    /// uses "警告" in the same way.
    /// </summary>
    private static bool IsRiskDiagnostic(TokenDiagnosticItem item) =>
        item.Level.Contains("风险", StringComparison.OrdinalIgnoreCase);

    private static bool IsWarningDiagnostic(TokenDiagnosticItem item) =>
        item.Level.Contains("警告", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any density other than Compact or Comfortable gets the standard label.
    /// </summary>
    private string GetDensityDisplayName() => _density switch
    {
        WorkbenchDensity.Compact => "紧凑",
        WorkbenchDensity.Comfortable => "舒适",
        _ => "标准"
    };

    private static bool IsThemeSurfaceLikelyInverted()
    {
        // Only light themes are checked, so dark themes always return false.
        if (!ThemeNameIds.IsLightTheme(ThemeManager.Current.CurrentThemeId))
        {
            return false;
        }

        // True when the primary surface of a light theme is dark, with relative luminance below
        // 0.45. A white surface (luminance 1.0) returns false. The cast requires the brush to be
        // an ISolidColorBrush.
        return CalculateRelativeLuminance(((ISolidColorBrush)Themes.Brushes["Brush.SurfacePrimary"]).Color) < 0.45;
    }

    private IReadOnlyList<string> CollectChangedTokenKeys()
    {
        // Works on a copy of the settings, so the report never changes the live settings.
        var settings = _appearanceSettingsManager.GetSettingsCopy();
        var changedKeys = new List<string>();

        // Color and reference overrides are reported only for the current theme ID. The metric,
        // font-size and font-family maps are not keyed by theme.
        if (settings.ThemeColorTokenOverrides.TryGetValue(settings.ThemeId, out var colorOverrides))
        {
            changedKeys.AddRange(colorOverrides.Keys.Select(key => $"颜色 {key}"));
        }

        if (settings.ThemeSemanticTokenRefOverrides.TryGetValue(settings.ThemeId, out var refOverrides))
        {
            changedKeys.AddRange(refOverrides.Select(item => $"引用 {item.Key} → {item.Value}"));
        }

        changedKeys.AddRange(settings.MetricTokenOverrides.Keys.Select(key => $"度量 {key}"));
        changedKeys.AddRange(settings.FontSizeOverrides.Keys.Select(key => $"字号 {key}"));
        changedKeys.AddRange(settings.FontFamilyTokenOverrides.Select(item => $"组件字体 {item.Key} → {item.Value}"));
        // The font family counts as changed only when it differs from this exact default stack,
        // compared ordinally.
        if (!string.Equals(settings.FontFamily, "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif", StringComparison.Ordinal))
        {
            changedKeys.Add($"字体 {settings.FontFamily}");
        }
        // A 0.0001 tolerance avoids reporting floating-point noise. A scale of 1.00005 is not
        // reported, while 1.1 is.
        if (Math.Abs(settings.FontScale - 1.0) > 0.0001)
        {
            changedKeys.Add($"缩放 {FormatDouble(settings.FontScale)}");
        }

        return changedKeys;
    }

    private static FxButton CreateBaseButton(string text, string? className = null)
    {
        var button = new FxButton
        {
            Content = text,
            Size = GalvaRiaControlSize.Small
        };

        // A class is added only when the name is not blank.
        if (!string.IsNullOrWhiteSpace(className))
        {
            button.Classes.Add(className);
        }

        return button;
    }

    private static Border CreateBaseCard(Control content)
    {
        var card = new FxBorder
        {
            BorderThickness = new Thickness(1),
            Child = content
        };

        // Padding, background, border brush and radius are set inside the token binding, so they
        // follow theme changes. The 1-pixel border thickness stays fixed.
        card.BindThemeTokens(() =>
        {
            card.Padding = new Thickness(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.PaddingLg));
            card.Background = Themes.Brushes["SurfaceBrush"];
            card.BorderBrush = Themes.Brushes["BorderBrush"];
            card.CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusLg));
        });

        return card;
    }

    private static Border CreateBaseStatusChip(string text, string colorText)
    {
        Color accent;
        // Text that cannot be normalized to a color falls back to white instead of throwing.
        if (!TryNormalizeColor(colorText, out var normalized))
        {
            accent = Colors.White;
        }
        else
        {
            accent = Color.Parse(normalized);
        }

        var textBlock = new FxTextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(accent)
        };

        textBlock.BindFontSize(FontKeys.Small);

        // The background and border use the same accent at alpha 32 and 96 out of 255. For
        // example, accent #FF0000 gives a background of ARGB(32,255,0,0). The corner radius is
        // evaluated once here, not bound to theme changes.
        return new FxBorder
        {
            Padding = new Thickness(10, 6),
            Background = new SolidColorBrush(Color.FromArgb(32, accent.R, accent.G, accent.B)),
            BorderBrush = new SolidColorBrush(Color.FromArgb(96, accent.R, accent.G, accent.B)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(ThemeMetricExtension.EvaluateMetricExpression(ComponentMetricKeys.RadiusFull)),
            Child = textBlock
        };
    }

    private static ToggleButton CreateToggleChip(string text, bool isChecked) =>
        new FxToggleButton
        {
            Content = text,
            IsChecked = isChecked,
            Variant = FxToggleButtonVariant.Toggle,
            Padding = new Thickness(10, 6)
        };

    private static IEnumerable<string> CollectResourceKeys(string prefix)
    {
        // A case-insensitive set removes keys that differ only in case across merged dictionaries.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Returns an empty sequence when there is no application or it has no resources.
        if (Avalonia.Application.Current?.Resources is not { } resources)
        {
            return keys;
        }

        CollectKeysRecursive(resources, prefix, keys);
        // Results are sorted case-insensitively. OrderBy runs lazily each time the result is
        // enumerated.
        return keys.OrderBy(item => item, StringComparer.OrdinalIgnoreCase);
    }
}
