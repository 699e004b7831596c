/*
 * Scans the C# files under a root's src folder for UI debt patterns (bare controls, hex colors,
 * brush and color API calls, fixed font sizes, legacy brush keys and native windows) and for signs
 * of governed usage, then returns totals, per-file counts, a short sample list and ranked
 * findings. ScanBusinessUiDebt drives the whole pass. It filters paths through
 * IsBusinessSourceFile and IsAuditedUiDebtException, strips comments, and counts matches with the
 * static regexes and CountOccurrences. Each file's counts then feed AddDebtSample and
 * AddDebtFinding. Findings are ranked by a score that weights each kind and boosts Trade and Chart
 * paths, and CalculateDebtTotal later sums only the six debt totals of a finished result.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace GalvaRia.Util.UiGovernance;

public static class UiDebtScanner
{
    /// <summary>
    /// Matches '#' plus 6, 7 or 8 hex digits, covering both #RRGGBB and #AARRGGBB forms; the
    /// quantifier is greedy, so "#FF112233" counts as one match rather than two.
    /// </summary>
    private static readonly Regex HexColorRegex = new("#[0-9a-fA-F]{6,8}");
    /// <summary>
    /// Matches BrushKeys.F0–F5, T1–T4, C1–C6 or L1–L4, or the same keys as quoted "Brush.X"
    /// strings; the trailing \b means "BrushKeys.F10" does not match, because F1 is followed by
    /// another word character.
    /// </summary>
    private static readonly Regex LegacyBrushKeyRegex = new("BrushKeys\\.(?:F[0-5]|T[1-4]|C[1-6]|L[1-4])\\b|\"Brush\\.(?:F[0-5]|T[1-4]|C[1-6]|L[1-4])\"");
    /// <summary>
    /// Counts assignments of a numeric literal to FontSize, optionally qualified, as in
    /// "text.FontSize = 12.5"; the leading non-word check excludes names like "MyFontSize = 14",
    /// and assignments from variables are not counted. Without Multiline, ^ only matches at the
    /// very start of the text.
    /// </summary>
    private static readonly Regex FixedFontSizeRegex = new("(?:^|[^\\w])(?:[\\w]+\\.)?FontSize\\s*=\\s*\\d+(?:\\.\\d+)?\\b");
    /// <summary>
    /// The trailing \b stops "WindowBase" from matching. "GalvaRiaWindow" does not match either,
    /// because "Window" must follow ":" directly.
    /// </summary>
    private static readonly Regex NativeWindowInheritanceRegex = new(":\\s*(?:global::)?(?:Avalonia\\.Controls\\.)?Window\\b");
    /// <summary>
    /// Counts "new Window(" or "new Window {" with an optional namespace prefix; "new
    /// GalvaRiaWindow(" does not match because Window must follow the whitespace directly.
    /// </summary>
    private static readonly Regex NativeWindowCreationRegex = new("new\\s+(?:global::)?(?:Avalonia\\.Controls\\.)?Window\\s*(?:\\(|\\{)");
    private static readonly Regex BlockCommentRegex = new("/\\*.*?\\*/", RegexOptions.Singleline);
    /// <summary>
    /// Stops at the newline, so only the rest of the line after "//" is removed.
    /// </summary>
    private static readonly Regex LineCommentRegex = new("//[^\\n]*");

    public static UiDebtScanResult ScanBusinessUiDebt(string root)
    {
        // A blank root yields Empty with an empty string rather than the root that was passed in.
        if (string.IsNullOrWhiteSpace(root))
            return UiDebtScanResult.Empty(string.Empty);

        // Only the src subtree is searched; a root without src returns Empty carrying the root.
        var srcRoot = Path.Combine(root, "src");
        if (!Directory.Exists(srcRoot))
            return UiDebtScanResult.Empty(root);

        // Running totals across all files; each is paired with a per-file count computed inside
        // the loop.
        int scanned = 0, controls = 0, colors = 0, strokes = 0, fonts = 0;
        int legacyBrushes = 0, nativeWindows = 0, governed = 0, governedEvents = 0, semanticTokens = 0;
        var samples = new List<string>();
        var findings = new List<UiDebtFinding>();
        var files = new List<UiDebtFileResult>();

        // Recursive enumeration is filtered lazily, so excluded paths are never read.
        foreach (string file in Directory.EnumerateFiles(srcRoot, "*.cs", SearchOption.AllDirectories)
                                         .Where(IsBusinessSourceFile))
        {
            string content;
            // Files that fail to read are skipped and are not counted in scanned.
            try { content = File.ReadAllText(file, Encoding.UTF8); }
            catch { continue; }

            scanned++;
            // Comments are removed before counting so commented-out code adds no debt or
            // governance hits.
            content = StripComments(content);
            // The path is relative to root, so it starts with "src/", and forward slashes let
            // AddDebtFinding's "/Trade/" and "/Chart/" checks work on Windows paths too.
            string relative = Path.GetRelativePath(root, file).Replace('\\', '/');

            int bareControl = CountOccurrences(content, "new Button") +
                              CountOccurrences(content, "new TextBox") +
                              CountOccurrences(content, "new ComboBox");
            int hardcoded = HexColorRegex.Matches(content).Count;
            int solidBrush = CountOccurrences(content, "new SolidColorBrush") +
                             CountOccurrences(content, "Color.Parse(") +
                             CountOccurrences(content, "Color.FromArgb(");
            int fixedFont = FixedFontSizeRegex.Matches(content).Count;
            int legacyBrush = LegacyBrushKeyRegex.Matches(content).Count;
            // Both regexes are summed, so a file that derives from Window and also creates one
            // counts 2.
            int nativeWindow = NativeWindowInheritanceRegex.Matches(content).Count +
                               NativeWindowCreationRegex.Matches(content).Count;
            // "new GalvaRia" also matches any GalvaRia-prefixed type, such as GalvaRiaWindow.
            int govCreated = CountOccurrences(content, "new Fx") +
                             CountOccurrences(content, "new GalvaRia") +
                             CountOccurrences(content, "<ui:Fx") +
                             CountOccurrences(content, "<ui:GalvaRia");
            // Counts subscriptions to theme change events as governance signals; like the other
            // governance counts, these go into totals and file rows but never into findings or
            // samples.
            int govEvents = CountOccurrences(content, "ThemeManager.Current.TokenChanged") +
                            CountOccurrences(content, "ThemeManager.Current.ThemeChanged") +
                            CountOccurrences(content, "TokenChangedDetailed");
            // Counts calls that bind or set brushes by semantic key.
            int semanticCount = CountOccurrences(content, "SetBackgroundKey(") +
                                CountOccurrences(content, "SetForegroundKey(") +
                                CountOccurrences(content, "SetBorderBrushKey(") +
                                CountOccurrences(content, "BindBackgroundBrush(") +
                                CountOccurrences(content, "BindForegroundBrush(") +
                                CountOccurrences(content, "BindBorderBrush(") +
                                CountOccurrences(content, "BindThemeTokens(");

            controls += bareControl;
            colors += hardcoded;
            strokes += solidBrush;
            fonts += fixedFont;
            legacyBrushes += legacyBrush;
            nativeWindows += nativeWindow;
            governed += govCreated;
            governedEvents += govEvents;
            semanticTokens += semanticCount;
            // Every scanned file gets a row, including files whose counts are all zero.
            files.Add(new UiDebtFileResult(
                relative,
                bareControl,
                hardcoded,
                solidBrush,
                fixedFont,
                legacyBrush,
                nativeWindow,
                govCreated,
                govEvents,
                semanticCount));

            // This outer check skips the calls once the list is full; AddDebtSample checks again,
            // so the list stops at exactly 16 even partway through a file. Only four kinds are
            // sampled here: solid brushes and legacy brushes are not.
            if (samples.Count < 16)
            {
                AddDebtSample(samples, relative, bareControl, "裸 Button/TextBox/ComboBox");
                AddDebtSample(samples, relative, hardcoded, "硬编码颜色");
                AddDebtSample(samples, relative, fixedFont, "固定字号");
                AddDebtSample(samples, relative, nativeWindow, "原生 Window");
            }

            // Each of the six debt kinds with a positive count becomes its own finding; the last
            // argument is the per-item weight used in the priority score.
            AddDebtFinding(
                findings,
                relative,
                "bare-control",
                "裸 Button/TextBox/ComboBox",
                bareControl,
                "优先迁移到 FxButton / FxTextBox / FxComboBox，让状态、密度和 token 覆盖进入组件库链路。",
                3);
            // Hardcoded colors and SolidColorBrush/Color API calls carry the highest weight, 5,
            // while fixed font sizes carry the lowest, 2.
            AddDebtFinding(
                findings,
                relative,
                "hardcoded-color",
                "硬编码颜色",
                hardcoded,
                "优先迁移到 BrushKeys 或组件 token；这是设计师在组件库里调色后客户端不跟随的高风险来源。",
                5);
            AddDebtFinding(
                findings,
                relative,
                "solid-brush",
                "SolidColorBrush / Color API",
                solidBrush,
                "普通 UI 应改为主题绑定或 token；自绘 / 图表场景需确认是否有主题变化后的缓存失效。",
                5);
            AddDebtFinding(
                findings,
                relative,
                "fixed-font-size",
                "固定字号",
                fixedFont,
                "优先使用 FontKeys / SetFontSizeKey / BindFontSize，避免密度和无障碍字号策略失效。",
                2);
            AddDebtFinding(
                findings,
                relative,
                "legacy-brush",
                "Legacy BrushKeys",
                legacyBrush,
                "新增代码禁止继续使用 legacy brush；旧数据兼容应通过 normalizer 或语义 BrushKey 收敛。",
                4);
            AddDebtFinding(
                findings,
                relative,
                "native-window",
                "原生 Window",
                nativeWindow,
                "业务弹窗优先使用 GalvaRiaWindow / GalvaRiaDialogWindow，统一标题栏、阴影、主题和键盘交互。",
                3);
        }

        // Highest score first, then the larger count, then path ordered without regard to case.
        // For example, two findings scoring 15 are ordered by count, and with equal counts
        // "src/a/X.cs" comes before "src/B/Y.cs".
        var orderedFindings = findings
                              .OrderByDescending(item => item.PriorityScore)
                              .ThenByDescending(item => item.Count)
                              .ThenBy(item => item.RelativePath, StringComparer.OrdinalIgnoreCase)
                              .ToArray();

        return new UiDebtScanResult(
            root,
            scanned,
            controls,
            colors,
            strokes,
            fonts,
            legacyBrushes,
            nativeWindows,
            governed,
            governedEvents,
            semanticTokens,
            samples,
            orderedFindings,
            files);
    }

    /// <summary>
    /// Sums only the six debt counts; governed creations, governed events and semantic token calls
    /// are left out.
    /// </summary>
    public static int CalculateDebtTotal(UiDebtScanResult debt)
    {
        return debt.BareAvaloniaControls +
               debt.HardcodedColors +
               debt.SolidColorBrushCreations +
               debt.FixedFontSizes +
               debt.LegacyBrushKeys +
               debt.NativeWindows;
    }

    private static bool IsBusinessSourceFile(string file)
    {
        // Separators are normalized first so the slash-delimited fragments below match on Windows
        // as well.
        string normalized = file.Replace('\\', '/');
        string name = Path.GetFileName(normalized);
        // Directory fragments wrapped in slashes match whole path segments anywhere in the path,
        // and the listed file names are excluded in any folder; a file must pass every check and
        // must not be an audited exception.
        return !normalized.Contains("/bin/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/obj/", StringComparison.OrdinalIgnoreCase) &&
               !normalized.Contains("/src/GalvaRia.UI/", StringComparison.OrdinalIgnoreCase) &&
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
        // Each audited exception matches by path suffix, so the full tail from "/src/" onward must
        // be equal, ignoring case.
        return normalizedPath.EndsWith("/src/GalvaRia.Widgets/SecurityPaintGrid/Visuals/GridDebugOverlayControl.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/LastPrice/LastPriceLinePlugin.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/LastPrice/LastPriceTagPlugin.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/FloatWindow/FloatWindowPlugin.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Persistence/DrawLineItem.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Persistence/DrawLineLegacyNodeAdapter.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/DrawingLegacyDefaults.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/DrawingToolHelper.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Interaction/DrawingToolManager.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/TextEditOverlay.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/SpecialIndicators/Candle/Candle9ZhuanPlugin.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/SpecialIndicators/Trend/Trend9ZhuanPlugin.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Trend/TrendDrawingControl.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Candle/CandleDrawingControl.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Overlay/CrosshairOverlay.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingSettingsDialog.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/UI/DrawingPropertyPanel.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Controls/OverlapTitleBar/OverlapTitleBar.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryDateNavigationBar.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Chart/Controls/HistoryTrend/HistoryTrendWindow.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/FutureSecurityList/SecurityListRowPresenter.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/SecurityHeader/SecurityHeaderWidget.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/BigOrder/BigOrderWindowWidget.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/PriceVolume/PriceVolumeDistributionWidget.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Trade/Common/TradeWidgetBase.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Trade/OrderListWidget/OrderListWidget.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/Trade/Account/AccountManagementWindow.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.FenvoTix.Desktop/Diagnostics/DebugVisualTreeInspectorWindow.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Docking/DiyDockVisualHelper.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Docking/DiyFloatingWindow.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Panel/DiyPanelHeaderBuilder.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/OptionT/OptionTQuoteView.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/WatchList/AddStockToWatchListWindow.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/QuoteRangeList/QuoteRangeSettingsWindow.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets/ContractWeb/FuturesProductChainsWidget.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Layout/DiyLayoutDebugOverlay.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Docking/DiyDragGhostLayer.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Docking/DiyPanelLandingAnimator.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Docking/DockPreviewOverlay.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Toolbox/ToolboxOverlay.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Workspace/DiyPage/Panel/PanelHeaderSecuritySearchBox.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/MeasurementTool.cs", StringComparison.OrdinalIgnoreCase) ||
               normalizedPath.EndsWith("/src/GalvaRia.Widgets.Component/Chart/Drawing/Tools/NewBoxLineTool.cs", StringComparison.OrdinalIgnoreCase);
    }

    private static string StripComments(string text)
    {
        // Block comments are removed first, then the remaining line comments.
        text = BlockCommentRegex.Replace(text, string.Empty);
        return LineCommentRegex.Replace(text, string.Empty);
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
        // Zero or negative counts produce no finding, so clean files add nothing to the ranked
        // list.
        if (count <= 0)
            return;

        // Paths containing /Trade/ or /Chart/ gain a flat 8 per finding. For example, two
        // hardcoded colors in a Chart file score 2 × 5 + 8 = 18, while the same two in another
        // folder score 10.
        int hotPathBoost = relativePath.Contains("/Trade/", StringComparison.OrdinalIgnoreCase) ||
                           relativePath.Contains("/Chart/", StringComparison.OrdinalIgnoreCase)
            ? 8
            : 0;
        // The score is count times weight plus the boost, and the ordering in ScanBusinessUiDebt
        // uses it as its first key.
        findings.Add(new UiDebtFinding(
            relativePath,
            kind,
            label,
            count,
            suggestion,
            count * weight + hotPathBoost));
    }

    private static void AddDebtSample(ICollection<string> samples, string relativePath, int count, string label)
    {
        // Caps the list at 16 entries and skips kinds with no hits.
        if (count <= 0 || samples.Count >= 16)
            return;

        // Produces entries such as "src/A/B.cs · label x3", using the label passed in.
        samples.Add($"{relativePath} · {label} x{count}");
    }

    private static int CountOccurrences(string text, string value)
    {
        int count = 0, index = 0;
        // Ordinal, case-sensitive search; advancing by value.Length counts non-overlapping hits
        // only. Every caller passes a non-empty literal, which the loop needs so the index moves
        // forward; for example, "new Button(); new Button()" gives 2.
        while ((index = text.IndexOf(value, index, StringComparison.Ordinal)) >= 0)
        {
            count++;
            index += value.Length;
        }

        return count;
    }
}
