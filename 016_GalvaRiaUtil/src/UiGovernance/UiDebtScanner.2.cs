/*
 * Scores C# sources under root/src for UI debt: bare Button/TextBox/ComboBox creation, hex colour
 * literals, brush and Color API calls, fixed numeric font sizes, legacy brush keys and native
 * Window use. It also counts adoption of library components, theme subscriptions and key-binding
 * helpers. ScanBusinessUiDebt keeps the files that pass IsBusinessSourceFile and the
 * audited-exception list, strips their comments, and counts each pattern per file with regexes or
 * ordinal substring search. From those counts it builds per-file rows and totals, up to 16
 * samples, and weighted findings sorted by score. CalculateDebtTotal sums the six debt totals of a
 * finished result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRia.Util.UiGovernance;

/// <summary>
/// Holds no mutable static state: each scan keeps its counters in locals, and the regexes are
/// read-only.
/// </summary>
public static class UiDebtScanner
{
    /// <summary>
    /// Matches a # followed by six to eight hex digits. Nothing bounds the end, so a longer hex run
    /// still counts once, and literals inside strings count too, since only comments are stripped.
    /// </summary>
    private static readonly Regex HexColorRegex = new("#[0-9a-fA-F]{6,8}", RegexOptions.Compiled);

    /// <summary>
    /// Matches the short legacy keys either as BrushKeys members or as quoted Brush.X resource
    /// strings. The \b rejects longer names such as BrushKeys.F10 or BrushKeys.F3Hover, and a digit
    /// outside a letter's range, such as C7, never matches.
    /// </summary>
    private static readonly Regex LegacyBrushKeyRegex = new(
        "BrushKeys\\.(?:F[0-5]|T[1-4]|C[1-6]|L[1-4])\\b|\"Brush\\.(?:F[0-5]|T[1-4]|C[1-6]|L[1-4])\"",
        RegexOptions.Compiled);

    /// <summary>
    /// Needs a non-word character, or the very start of the text, before FontSize or a single Name.
    /// qualifier, then a numeric literal. So label.FontSize = 12 and an initializer FontSize = 12.5
    /// count, while MinFontSize = 12 or FontSize = size do not.
    /// </summary>
    private static readonly Regex FixedFontSizeRegex = new(
        @"(?:^|[^\w])(?:[\w]+\.)?FontSize\s*=\s*\d+(?:\.\d+)?\b",
        RegexOptions.Compiled);

    /// <summary>
    /// 业务弹窗源码若继承 Avalonia 原生 Window，缺少统一标题栏、阴影、拖动层级和主题响应。
    /// 新业务弹窗必须迁移到 GalvaRiaWindow / GalvaRiaDialogWindow。
    /// </summary>
    private static readonly Regex NativeWindowInheritanceRegex = new(
        @":\s*(?:global::)?(?:Avalonia\.Controls\.)?Window\b",
        RegexOptions.Compiled);

    /// <summary>
    /// 业务 UI 源码中除标题栏等已审计位置外，不应直接 new 原生 Window。
    /// </summary>
    private static readonly Regex NativeWindowCreationRegex = new(
        @"new\s+(?:global::)?(?:Avalonia\.Controls\.)?Window\s*(?:\(|\{)",
        RegexOptions.Compiled);

    public static UiDebtScanResult ScanBusinessUiDebt(string root)
    {
        // A blank root returns UiDebtScanResult.Empty with an empty string rather than root; a
        // root without a src folder returns Empty(root).
        if (string.IsNullOrWhiteSpace(root))
        {
            return UiDebtScanResult.Empty(string.Empty);
        }

        // Only root/src is searched, but relative paths are taken from root, so they begin with
        // src/.
        var sourceRoot = Path.Combine(root, "src");
        if (!Directory.Exists(sourceRoot))
        {
            return UiDebtScanResult.Empty(root);
        }

        // These are running totals. kinds, themeAware and behavior count adoption of Fx/GalvaRia
        // components, theme-change subscriptions and key-binding helpers, and CalculateDebtTotal
        // leaves them out.
        var scannedFiles = 0;
        var bare = 0;
        var hex = 0;
        var brush = 0;
        var fontSize = 0;
        var legacy = 0;
        var nativeWindows = 0;
        var kinds = 0;
        var themeAware = 0;
        var behavior = 0;
        var samples = new List<string>();
        var findings = new List<UiDebtFinding>();
        var files = new List<UiDebtFileResult>();
        // Enumeration is recursive and filtered lazily. File order comes from the file system, and
        // that order decides which files get the 16 sample slots.
        foreach (var file in Directory.EnumerateFiles(sourceRoot, "*.cs", SearchOption.AllDirectories)
                     .Where(IsBusinessSourceFile))
        {
            string text;
            // A file that cannot be read is skipped without error and does not count toward
            // scannedFiles.
            try
            {
                text = File.ReadAllText(file, Encoding.UTF8);
            }
            catch
            {
                continue;
            }

            scannedFiles++;
            // Comments are removed before every count, so patterns inside comments are ignored,
            // while string literals stay in and are counted.
            text = StripComments(text);
            // Slash normalisation makes the Trade/Chart boost in AddDebtFinding and the path
            // ordering behave the same on every platform.
            var relativePath = Path.GetRelativePath(root, file).Replace('\\', '/');
            // These are ordinal substring counts: "new Button" also matches names such as "new
            // ButtonSpinner", while two spaces after new or a namespace-qualified type are missed.
            var fileBare = CountOccurrences(text, "new Button") + CountOccurrences(text, "new TextBox") +
                           CountOccurrences(text, "new ComboBox");
            var fileHex = HexColorRegex.Matches(text).Count;
            var fileBrush = CountOccurrences(text, "new SolidColorBrush") +
                            CountOccurrences(text, "Color.Parse(") +
                            CountOccurrences(text, "Color.FromArgb(");
            var fileFontSize = FixedFontSizeRegex.Matches(text).Count;
            var fileLegacy = LegacyBrushKeyRegex.Matches(text).Count;
            // Inheritance from Window and direct creation with new Window followed by ( or { are
            // counted separately and summed; both patterns reject longer names such as WindowBase.
            var fileNativeWindows = NativeWindowInheritanceRegex.Matches(text).Count
                                    + NativeWindowCreationRegex.Matches(text).Count;
            // Counts component-library use both as constructor calls and as ui:Fx or ui:GalvaRia
            // tag text. Any name starting with Fx or GalvaRia after new counts, including
            // namespace-qualified GalvaRia types.
            var fileKinds = CountOccurrences(text, "new Fx") +
                            CountOccurrences(text, "new GalvaRia") +
                            CountOccurrences(text, "<ui:Fx") +
                            CountOccurrences(text, "<ui:GalvaRia");
            var fileThemeAware = CountOccurrences(text, "ThemeManager.Current.TokenChanged") +
                                 CountOccurrences(text, "ThemeManager.Current.ThemeChanged") +
                                 CountOccurrences(text, "TokenChangedDetailed");
            var fileBehavior = CountOccurrences(text, "SetBackgroundKey(") +
                               CountOccurrences(text, "SetForegroundKey(") +
                               CountOccurrences(text, "SetBorderBrushKey(") +
                               CountOccurrences(text, "BindBackgroundBrush(") +
                               CountOccurrences(text, "BindForegroundBrush(") +
                               CountOccurrences(text, "BindBorderBrush(") +
                               CountOccurrences(text, "BindThemeTokens(");

            // Totals are added for every scanned file, regardless of the sample cap and of whether
            // a finding is created.
            bare += fileBare;
            hex += fileHex;
            brush += fileBrush;
            fontSize += fileFontSize;
            legacy += fileLegacy;
            nativeWindows += fileNativeWindows;
            kinds += fileKinds;
            themeAware += fileThemeAware;
            behavior += fileBehavior;
            // One row is added per scanned file, even when every count is zero.
            files.Add(new UiDebtFileResult(
                relativePath,
                fileBare,
                fileHex,
                fileBrush,
                fileFontSize,
                fileLegacy,
                fileNativeWindows,
                fileKinds,
                fileThemeAware,
                fileBehavior));

            // AddDebtSample rechecks the cap before each add, so one file can add up to four
            // samples, yet the list never passes 16. Brush and legacy-key counts are never
            // sampled.
            if (samples.Count < 16)
            {
                AddDebtSample(samples, relativePath, fileBare, "裸 Button/TextBox/ComboBox");
                AddDebtSample(samples, relativePath, fileHex, "硬编码颜色");
                AddDebtSample(samples, relativePath, fileFontSize, "固定字号");
                AddDebtSample(samples, relativePath, fileNativeWindows, "原生 Window");
            }

            // Each file gets one finding per non-zero category. Weights are 5 for colours and
            // brush APIs, 4 for legacy keys, 3 for bare controls and native windows, and 2 for
            // fixed font sizes. For example, two hex colours in a Chart file score 2×5+8 = 18.
            AddDebtFinding(findings, relativePath, "bare-control", "裸 Button/TextBox/ComboBox", fileBare,
                "优先迁移到 FxButton / FxTextBox / FxComboBox，让状态、密度和 token 覆盖进入组件库链路。", 3);
            AddDebtFinding(findings, relativePath, "hardcoded-color", "硬编码颜色", fileHex,
                "优先迁移到 BrushKeys 或组件 token；这是设计师在组件库里调色后客户端不跟随的高风险来源。", 5);
            AddDebtFinding(findings, relativePath, "solid-brush", "SolidColorBrush / Color API", fileBrush,
                "普通 UI 应改为主题绑定或 token；自绘 / 图表场景需确认是否有主题变化后的缓存失效。", 5);
            AddDebtFinding(findings, relativePath, "fixed-font-size", "固定字号", fileFontSize,
                "优先使用 FontKeys / SetFontSizeKey / BindFontSize，避免密度和无障碍字号策略失效。", 2);
            AddDebtFinding(findings, relativePath, "legacy-brush", "Legacy BrushKeys", fileLegacy,
                "新增代码禁止继续使用 legacy brush；旧数据兼容应通过 normalizer 或语义 BrushKey 收敛。", 4);
            AddDebtFinding(findings, relativePath, "native-window", "原生 Window", fileNativeWindows,
                "业务弹窗优先使用 GalvaRiaWindow / GalvaRiaDialogWindow，统一标题栏、阴影、主题和键盘交互。", 3);
        }

        // Every finding is kept, one per file and category, so a file can appear several times.
        // Ties on score fall to the larger Count, then to the path compared case-insensitively;
        // any remaining ties keep scan order, because LINQ ordering is stable.
        var businessTopFiles = findings
            .OrderByDescending(item => item.PriorityScore)
            .ThenByDescending(item => item.Count)
            .ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // Most arguments are ints passed by position, so reordering them here or in
        // UiDebtScanResult's parameters still compiles but mislabels categories.
        return new UiDebtScanResult(
            root,
            scannedFiles,
            bare,
            hex,
            brush,
            fontSize,
            legacy,
            nativeWindows,
            kinds,
            themeAware,
            behavior,
            samples,
            businessTopFiles,
            files);
    }

    public static int CalculateDebtTotal(UiDebtScanResult debt)
    {
        // Adds only the six debt categories; the adoption counts are not offset against them. For
        // example, 3 bare controls, 2 hex colours and nothing else give 5.
        return debt.BareAvaloniaControls + debt.HardcodedColors + debt.SolidColorBrushCreations + debt.FixedFontSizes +
               debt.LegacyBrushKeys + debt.NativeWindows;
    }

    private static bool IsBusinessSourceFile(string file)
    {
        // The full path is tested, not the path relative to root, case-insensitively after slash
        // normalisation. A root whose own path contains /bin/ or /obj/ therefore excludes every
        // file.
        var normalized = file.Replace('\\', '/');
        var name = Path.GetFileName(normalized);
        // Excludes build output, the library and interface projects, this scanner's folder and
        // chart rendering code. The file-name checks exclude those names in any folder.
        return !normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/src/GalvaRia.UI/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/src/GalvaRia.UI.Gallery/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/src/GalvaRia.CompositeControl/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/src/GalvaRia.Interface/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/src/GalvaRia.Util/UiGovernance/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/Chart/Rendering/", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "AppearanceSettingsManager.cs", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "ChartThemeAdapter.cs", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "TradeColors.cs", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "IndicatorBrushResolver.cs", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "TrendDataSource.cs", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "OverlayConfigPersistenceService.cs", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(name, "FuturesOneBidAskWidget.cs", StringComparison.OrdinalIgnoreCase) &&
               !IsAuditedUiDebtException(normalized);
    }

    private static bool IsAuditedUiDebtException(string normalizedPath)
    {
        // EndsWith on full paths lets each entry match under any root. The Diagnostics entry uses
        // Contains instead and exempts that whole folder tree.
        return normalizedPath.EndsWith("/src/GalvaRia.Widgets/SecurityPaintGrid/Visuals/GridDebugOverlayControl.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/LastPrice/LastPriceLinePlugin.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/LastPrice/LastPriceTagPlugin.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/FloatWindow/FloatWindowPlugin.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Persistence/DrawLineItem.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/Persistence/DrawLineLegacyNodeAdapter.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/DrawingLegacyDefaults.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/DrawingToolHelper.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/Interaction/DrawingToolManager.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/TextEditOverlay.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/SpecialIndicators/Candle/Candle9ZhuanPlugin.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/SpecialIndicators/Trend/Trend9ZhuanPlugin.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Trend/TrendDrawingControl.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Candle/CandleDrawingControl.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Overlay/CrosshairOverlay.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingSettingsDialog.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingPropertyPanel.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Controls/OverlapTitleBar/OverlapTitleBar.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryDateNavigationBar.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryTrendWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets/FutureSecurityList/SecurityListRowPresenter.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/SecurityHeader/SecurityHeaderWidget.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/BigOrder/BigOrderWindowWidget.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets/PriceVolume/PriceVolumeDistributionWidget.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Trade/Common/TradeWidgetBase.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Trade/OrderListWidget/OrderListWidget.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets/Trade/Account/AccountManagementWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Desktop/Views/LoginWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Desktop/Diagnostics/DebugVisualTreeInspectorWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/Shell/MainShellWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Docking/DiyDockVisualHelper.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Docking/DiyFloatingWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Toolbox/ToolboxWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Panel/DiyPanelHeaderBuilder.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/LoginBox/LoginBoxWidget.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/LoginBox/UserNameTextBox.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/OptionT/OptionTQuoteView.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/WatchList/AddStockToWatchListWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/QuoteRangeList/QuoteRangeSettingsWindow.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/ContractWeb/FuturesProductChainsWidget.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.Contains("/src/GalvaRia.Product/Diagnostics/",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Layout/DiyLayoutDebugOverlay.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Docking/DiyDragGhostLayer.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Docking/DiyPanelLandingAnimator.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Docking/DockPreviewOverlay.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Toolbox/ToolboxOverlay.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Product/DiyPage/Panel/PanelHeaderSecuritySearchBox.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/MeasurementTool.cs",
                   StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith(
                   "/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/NewBoxLineTool.cs",
                   StringComparison.OrdinalIgnoreCase);
    }

    private static string StripComments(string text)
    {
        // Block comments are removed first. If line comments went first, a line-comment marker
        // inside a block comment on the same line as its closer would delete the closer and leave
        // the opener to swallow later code. The lazy match with Singleline pairs each opener with
        // the nearest closer across lines.
        text = Regex.Replace(text, @"/\*.*?\*/", string.Empty, RegexOptions.Singleline);
        // Comment markers inside string literals count as comments too, so a string containing two
        // slashes drops the rest of its line from the counts.
        return Regex.Replace(text, @"//[^\n]*", string.Empty);
    }

    private static void AddDebtFinding(
        ICollection<UiDebtFinding> findings,
        string relativePath,
        string kind,
        string label,
        int count,
        string suggestion,
        int weight)
    {
        // Zero or negative counts add nothing, so findings list only real debt.
        if (count <= 0)
        {
            return;
        }

        // The boost is a flat 8, not scaled by count. One fixed font size in a Trade file scores
        // 1×2+8 = 10, ahead of four in another file at 4×2 = 8.
        var priorityBoost = relativePath.Contains("/Trade/", StringComparison.OrdinalIgnoreCase) ||
                            relativePath.Contains("/Chart/", StringComparison.OrdinalIgnoreCase)
            ? 8
            : 0;
        findings.Add(new UiDebtFinding(relativePath, kind, label, count, suggestion, count * weight + priorityBoost));
    }

    private static void AddDebtSample(ICollection<string> samples, string relativePath, int count, string label)
    {
        // The cap is checked on each add as well as by the caller, so a single file cannot push
        // the list past 16.
        if (count <= 0 || samples.Count >= 16)
        {
            return;
        }

        samples.Add($"{relativePath} 路 {label} x{count}");
    }

    private static int CountOccurrences(string text, string value)
    {
        var count = 0;
        var offset = 0;
        // The search is ordinal and non-overlapping: after a hit it resumes past the match, so
        // "aaaa" holds "aa" twice, not three times. value must be non-empty, since an empty match
        // would not move offset; every caller passes a non-empty literal.
        while ((offset = text.IndexOf(value, offset, StringComparison.Ordinal)) >= 0)
        {
            count++;
            offset += value.Length;
        }

        return count;
    }
}
