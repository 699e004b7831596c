/*
 * Gathers UI-governance figures for the component library from the repository found on disk. It
 * locates the repository root, runs the UiGovernance debt scanner and maps that result into this
 * assembly's types. It also reads the component-token manifest JSON for node counts, and groups
 * the scanner's per-file results into per-module access rows with a risk rating. A plain-text
 * report is built from these results. Each entry point searches for the root again on every call,
 * and no state is shared between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using GalvaRia.UI;
using GalvaRia.Util;
using UiGovernance = GalvaRia.Util.UiGovernance;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal static class ComponentLibraryGovernanceAnalyzer
{
    internal static UiDebtScanResult ScanUiDebt()
    {
        return MapScanResult(UiGovernance.UiDebtScanner.ScanBusinessUiDebt(TryFindRepositoryRoot()));
    }

    internal static TokenManifestSummary AnalyzeTokenManifest()
    {
        var root = TryFindRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            return new TokenManifestSummary(false, 0, 0, 0, "未找到仓库根目录，无法校验 manifest。");
        }

        var manifestPath = Path.Combine(
            root,
            "src",
            "GalvaRia.UI",
            "DesignTokens",
            "fx-component-theme-tokens.manifest.json");
        if (!File.Exists(manifestPath))
        {
            return new TokenManifestSummary(false, 0, 0, 0, "未找到 fx-component-theme-tokens.manifest.json。");
        }

        try
        {
            // A parse error, a missing "components" property or a value that is not an array each
            // throws here. The catch below turns that into a failed summary that carries the
            // exception message.
            using var document = JsonHelper.ParseDocument(File.ReadAllText(manifestPath, Encoding.UTF8));
            var components = document.RootElement.GetProperty("components");
            var componentCount = components.GetArrayLength();
            var leafCount = 0;
            var maxFallbackDepth = 0;
            foreach (var component in components.EnumerateArray())
            {
                // A component is a leaf when it has no "descendants" property or that array is
                // empty. For example, with three components where only one has descendants [a, b],
                // leafCount ends at 2.
                if (!component.TryGetProperty("descendants", out var descendants) || descendants.GetArrayLength() == 0)
                {
                    leafCount++;
                }

                // The fallback depth is the length of fallbackChain, or 0 when the property is
                // absent. Only the largest depth across all components is kept.
                var fallbackDepth = component.TryGetProperty("fallbackChain", out var fallbackChain)
                    ? fallbackChain.GetArrayLength()
                    : 0;
                maxFallbackDepth = Math.Max(maxFallbackDepth, fallbackDepth);
            }

            var detail = $"已校验 manifest：{componentCount} 个组件 token 节点，{leafCount} 个叶子节点，最长回退链 {maxFallbackDepth}。";
            return new TokenManifestSummary(true, componentCount, leafCount, maxFallbackDepth, detail);
        }
        catch (Exception ex)
        {
            return new TokenManifestSummary(false, 0, 0, 0, "解析 manifest 失败：" + ex.Message);
        }
    }

    internal static IReadOnlyList<ClientPageAccessItem> BuildClientPageAccessItems()
    {
        var repoRoot = TryFindRepositoryRoot();
        if (string.IsNullOrWhiteSpace(repoRoot))
        {
            return Array.Empty<ClientPageAccessItem>();
        }

        var scan = UiGovernance.UiDebtScanner.ScanBusinessUiDebt(repoRoot);
        // This is a per-module accumulator. Keys compare case-insensitively, so module paths that
        // differ only in case merge into one row.
        Dictionary<string, (int FileCount, int FxUsage, int DynamicBinding, int DebtCount)> grouped =
            new(StringComparer.OrdinalIgnoreCase);
        foreach (var file in scan.Files)
        {
            var module = GetClientAccessModule(file.RelativePath);
            // For a new module, TryGetValue leaves current as the default tuple of zeros, so its
            // first file starts every count from zero.
            grouped.TryGetValue(module, out var current);
            grouped[module] = (
                current.FileCount + 1,
                current.FxUsage + file.FxSemanticUsages,
                current.DynamicBinding + file.DynamicThemeBindings + file.ThemeTokenListeners,
                current.DebtCount + file.DebtCount);
        }

        return grouped
            .Select(item =>
            {
                // High risk when debt is at least 80 or there is no dynamic binding at all, even
                // if debt is 0. Medium covers debt 24–79, and low is below 24. For example, debt
                // 30 with 5 bindings is medium.
                var risk = item.Value.DebtCount >= 80 || item.Value.DynamicBinding == 0 ? "高" :
                    item.Value.DebtCount >= 24 ? "中" : "低";
                return new ClientPageAccessItem(
                    FormatClientAccessModuleName(item.Key),
                    item.Key,
                    item.Value.FileCount,
                    item.Value.FxUsage,
                    item.Value.DynamicBinding,
                    item.Value.DebtCount,
                    risk,
                    BuildClientAccessSuggestion(item.Value.FxUsage, item.Value.DynamicBinding, item.Value.DebtCount),
                    GuessClientAccessWorkspace(item.Key),
                    GuessClientAccessIcon(item.Key));
            })
            .OrderByDescending(item => item.Risk == "高")
            .ThenByDescending(item => item.DebtCount)
            .ThenBy(item => item.ModuleName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    internal static string BuildGovernanceReport(UiDebtScanResult debt, TokenManifestSummary manifest)
    {
        var report = new StringBuilder();
        report.AppendLine("GalvaRia.UI 组件库治理中心报告");
        report.AppendLine($"Root: {debt.RootPath}");
        // This searches for the repository root and scans the Controls folder again on each
        // report.
        report.AppendLine($"Controls: {CountFxAndSemanticControls()}");
        report.AppendLine($"Manifest: {manifest.Detail}");
        // Only the individual counters are listed here. The Fx usage, listener and dynamic binding
        // counts are not printed.
        report.AppendLine($"Debt: files={debt.ScannedFiles}, bare={debt.BareAvaloniaControls}, colors={debt.HardcodedColors}, solidBrush={debt.SolidColorBrushCreations}, fontSize={debt.FixedFontSizes}, legacyBrush={debt.LegacyBrushKeys}, window={debt.NativeWindows}");
        // At most the first eight samples are written.
        foreach (var sample in debt.Samples.Take(8))
        {
            report.AppendLine("- " + sample);
        }

        return report.ToString();
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, a sample containing both
    /// "Window" and "SolidColorBrush" gets the window-migration suggestion.
    /// </summary>
    internal static string BuildClientAccessSuggestion(string sample)
    {
        if (sample.Contains("Window", StringComparison.OrdinalIgnoreCase)) return "建议迁移到 GalvaRiaWindow / GalvaRiaDialogWindow，并接入统一弹层焦点、主题和按钮策略。";
        if (sample.Contains("硬编码颜色", StringComparison.OrdinalIgnoreCase) || sample.Contains("SolidColorBrush", StringComparison.OrdinalIgnoreCase)) return "建议改用 BrushKeys 或组件 token，并通过动态绑定响应主题刷新。";
        if (sample.Contains("固定字号", StringComparison.OrdinalIgnoreCase)) return "建议改用 FontKeys / SetFontSizeKey，避免密度和无障碍字号策略失效。";
        if (sample.Contains("裸", StringComparison.OrdinalIgnoreCase)) return "建议优先替换为 Fx 组件库控件。";
        return "建议优先检查该场景是否已接入组件库 token 与动态主题。";
    }

    /// <summary>
    /// This rebuilds the scanner's own result type so the scanner's total formula can be reused.
    /// Findings and file results are passed empty, so the total can draw only on the counters and
    /// samples given here.
    /// </summary>
    internal static int CalculateDebtTotal(UiDebtScanResult debt)
    {
        return UiGovernance.UiDebtScanner.CalculateDebtTotal(new UiGovernance.UiDebtScanResult(
            debt.RootPath,
            debt.ScannedFiles,
            debt.BareAvaloniaControls,
            debt.HardcodedColors,
            debt.SolidColorBrushCreations,
            debt.FixedFontSizes,
            debt.LegacyBrushKeys,
            debt.NativeWindows,
            debt.FxSemanticUsages,
            debt.ThemeTokenListeners,
            debt.DynamicThemeBindings,
            debt.Samples,
            Array.Empty<UiGovernance.UiDebtFinding>(),
            Array.Empty<UiGovernance.UiDebtFileResult>()));
    }

    /// <summary>
    /// Limits a score to 0..100: -5 becomes 0, and 140 becomes 100.
    /// </summary>
    internal static int ClampScore(int score)
    {
        return Math.Max(0, Math.Min(100, score));
    }

    internal static int CountFxAndSemanticControls()
    {
        var root = TryFindRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            return 0;
        }

        var controlRoot = Path.Combine(root, "src", "GalvaRia.UI", "Controls");
        // Counts .cs files in any subfolder of Controls whose names start with Fx or GalvaRia,
        // case-sensitively.
        return Directory.Exists(controlRoot)
            ? Directory.EnumerateFiles(controlRoot, "*.cs", SearchOption.AllDirectories)
                .Count(file =>
                {
                    var fileName = Path.GetFileNameWithoutExtension(file);
                    return fileName.StartsWith("Fx", StringComparison.Ordinal)
                        || fileName.StartsWith("GalvaRia", StringComparison.Ordinal);
                })
            : 0;
    }

    /// <summary>
    /// The counters and samples are copied field for field. Only the findings are re-mapped, to
    /// attach an accent brush key. The local result type takes no per-file list.
    /// </summary>
    private static UiDebtScanResult MapScanResult(UiGovernance.UiDebtScanResult debt)
    {
        return new UiDebtScanResult(
            debt.RootPath,
            debt.ScannedFiles,
            debt.BareAvaloniaControls,
            debt.HardcodedColors,
            debt.SolidColorBrushCreations,
            debt.FixedFontSizes,
            debt.LegacyBrushKeys,
            debt.NativeWindows,
            debt.FxSemanticUsages,
            debt.ThemeTokenListeners,
            debt.DynamicThemeBindings,
            debt.Samples,
            debt.Findings.Select(MapFinding).ToArray());
    }

    private static UiDebtFinding MapFinding(UiGovernance.UiDebtFinding finding)
    {
        return new UiDebtFinding(
            finding.RelativePath,
            finding.Kind,
            finding.Label,
            finding.Count,
            finding.Suggestion,
            GetDebtAccentKey(finding.Kind),
            finding.PriorityScore);
    }

    /// <summary>
    /// The match is exact and case-sensitive. Any kind not listed, including unknown ones, gets the
    /// info brush.
    /// </summary>
    private static string GetDebtAccentKey(string kind)
    {
        return kind switch
        {
            "hardcoded-color" or "solid-brush" => "Brush.StatusError100",
            "legacy-brush" or "native-window" or "bare-control" or "fixed-font-size" => "Brush.StatusWarning100",
            _ => "Brush.StatusInfo100"
        };
    }

    private static string GetClientAccessModule(string relativePath)
    {
        // Only '/' separates segments. "src/GalvaRia.Widgets/Trade/Order.cs" maps to
        // "GalvaRia.Widgets/Trade", and "src/GalvaRia.App/Main.cs" maps to "GalvaRia.App". A path
        // with fewer than three segments is returned whole.
        var segments = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
        {
            return relativePath;
        }

        // Only for these three project folders is the third segment kept, and only when the path
        // has at least four segments. For example, "src/GalvaRia.Widgets/Foo.cs" has three
        // segments and maps to "GalvaRia.Widgets". The first segment is not checked.
        if (string.Equals(segments[1], "GalvaRia.Widgets", StringComparison.OrdinalIgnoreCase)
            || string.Equals(segments[1], "GalvaRia.CompositeControl", StringComparison.OrdinalIgnoreCase)
            || string.Equals(segments[1], "GalvaRia.Product", StringComparison.OrdinalIgnoreCase))
        {
            return segments.Length >= 4 ? segments[1] + "/" + segments[2] : segments[1];
        }

        return segments[1];
    }

    private static string FormatClientAccessModuleName(string module)
    {
        // For example, "GalvaRia.Widgets/Trade" becomes "Widgets Trade". If nothing remains, the
        // raw module name is kept.
        var text = module.Replace("GalvaRia.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace('/', ' ');
        return string.IsNullOrWhiteSpace(text) ? module : text;
    }

    /// <summary>
    /// Missing dynamic binding is checked before missing Fx usage. For example, fxUsage 0,
    /// dynamicBinding 0 and debt 5 gives the binding message. With debt 0, the reference-sample
    /// message is returned whatever the other counts are.
    /// </summary>
    private static string BuildClientAccessSuggestion(int fxUsage, int dynamicBinding, int debt)
    {
        if (dynamicBinding == 0 && debt > 0) return "优先接入动态主题绑定，否则组件库 token 调整不会稳定传到该页面。";
        if (fxUsage == 0 && debt > 0) return "优先把裸控件迁移到 Fx / GalvaRia 组件，再处理局部视觉债务。";
        return debt > 0 ? "已有组件库接入信号，下一步清理硬编码颜色、固定字号和原生 Window。" : "接入状态较好，可作为后续页面迁移的参考样板。";
    }

    /// <summary>
    /// Module names containing Trade, Quote or Chart anywhere, in any case, map to 8; every other
    /// module maps to 7.
    /// </summary>
    private static int GuessClientAccessWorkspace(string module)
    {
        return module.Contains("Trade", StringComparison.OrdinalIgnoreCase)
            || module.Contains("Quote", StringComparison.OrdinalIgnoreCase)
            || module.Contains("Chart", StringComparison.OrdinalIgnoreCase)
            ? 8
            : 7;
    }

    /// <summary>
    /// The Trade/Quote check runs first, so a name containing both Quote and WebView gets the trade
    /// grid icon. Any other module falls back to the search icon.
    /// </summary>
    private static string GuessClientAccessIcon(string module)
    {
        return module.Contains("Trade", StringComparison.OrdinalIgnoreCase)
            || module.Contains("Quote", StringComparison.OrdinalIgnoreCase)
            ? FigmaIconKeys.CommonGridTrade24
            : module.Contains("WebView", StringComparison.OrdinalIgnoreCase)
                ? FigmaIconKeys.CommonViewGrid24
                : FigmaIconKeys.CommonSearch24;
    }

    /// <summary>
    /// Returns null when neither starting folder leads up to such a folder.
    /// </summary>
    internal static string? TryFindRepositoryRoot()
    {
        // The current directory is searched before the app base directory. Each is walked upward
        // to the first folder holding both AGENTS.md and src/GalvaRia.UI.
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            if (string.IsNullOrWhiteSpace(start))
            {
                continue;
            }

            DirectoryInfo? current = new(start);
            while (current != null)
            {
                if (File.Exists(Path.Combine(current.FullName, "AGENTS.md"))
                    && Directory.Exists(Path.Combine(current.FullName, "src", "GalvaRia.UI")))
                {
                    return current.FullName;
                }

                current = current.Parent;
            }
        }

        return null;
    }
}
