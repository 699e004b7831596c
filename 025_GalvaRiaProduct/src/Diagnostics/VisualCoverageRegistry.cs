/*
 * Builds a visual coverage report by scanning .cs and .axaml files under fixed source roots for
 * UI-entry signals and checking each signal against registered capture entries. The signals are
 * window declarations, popup, menu and tooltip use, hover handling, widget key references and
 * generic CreateWidget calls. A signal is covered when an entry names its widget key value or the
 * same source file (or its .axaml/.axaml.cs peer). It is also covered when a capture-target entry
 * names a parent directory and its State or Trigger text mentions the signal's category.
 * BuildReport returns the sorted registered entries, the uncovered signals and their counts, and
 * SaveReport writes the report as JSON.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalvaRia.Product.Diagnostics;

/// <summary>
/// Scans real product sources and compares stable UI-entry evidence with the capture completion registry.
/// </summary>
internal static class VisualCoverageRegistry
{
    /// <summary>
    /// Maps member paths such as "WidgetKeys.Foo" to their string values, so that key references
    /// found in source can be compared with registered "WidgetKey:value" sources.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildWidgetKeyValueMap()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);

        AddWidgetKeyMembers(typeof(Business.WidgetKeys), nameof(Business.WidgetKeys), map);
        AddWidgetKeyMembers(typeof(Business.TradeWidgetKeys), nameof(Business.TradeWidgetKeys), map);

        return map;
    }

    /// <summary>
    /// Both public static properties and public static fields are read. Non-string, null and blank
    /// values are skipped. A field with the same name as a property overwrites the property's
    /// entry, because the indexer assigns.
    /// </summary>
    private static void AddWidgetKeyMembers(Type keysType, string prefix, IDictionary<string, string> map)
    {
        foreach (var property in keysType.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            if (property.PropertyType != typeof(string)) continue;
            if (property.GetValue(null) is not string value) continue;
            if (string.IsNullOrWhiteSpace(value)) continue;
            // For example, a member Foo with value "x" on WidgetKeys becomes "WidgetKeys.Foo" →
            // "x", which matches the regex's two captured groups joined with a dot.
            map[$"{prefix}.{property.Name}"] = value;
        }

        foreach (var field in keysType.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
        {
            if (field.FieldType != typeof(string)) continue;
            if (field.GetValue(null) is not string value) continue;
            if (string.IsNullOrWhiteSpace(value)) continue;
            map[$"{prefix}.{field.Name}"] = value;
        }
    }

    public static VisualCoverageReport BuildReport(string repositoryRoot, IEnumerable<VisualCoverageEntry> registeredEntries)
    {
        var fullRepositoryRoot = Path.GetFullPath(repositoryRoot);
        // Ordinal sorting by category and then name keeps the report order stable across runs and
        // cultures.
        var registered = registeredEntries
            .OrderBy(entry => entry.Category, StringComparer.Ordinal)
            .ThenBy(entry => entry.Name, StringComparer.Ordinal)
            .ToList();

        var detected = ScanRepository(fullRepositoryRoot);
        var missing = detected
            .Where(signal => !IsCovered(signal, registered))
            .OrderBy(signal => signal.Category, StringComparer.Ordinal)
            .ThenBy(signal => signal.Source, StringComparer.Ordinal)
            .ToList();
        // missing is filtered out of detected, so detected minus missing is the covered count;
        // Math.Max only keeps that value from going below zero.
        var manifest = new VisualCoverageSummary(
            registered.Count,
            registered.Count(entry => entry.IsCaptureTarget),
            detected.Count,
            Math.Max(0, detected.Count - missing.Count),
            missing.Count);

        return new VisualCoverageReport(
            DateTimeOffset.Now,
            fullRepositoryRoot,
            manifest,
            registered,
            missing);
    }

    public static void SaveReport(VisualCoverageReport report, string filePath)
    {
        GalvaRia.Util.JsonHelper.SaveJsonFileAllType(report, filePath);
    }

    private static IReadOnlyList<VisualCoverageSignal> ScanRepository(string repositoryRoot)
    {
        var signals = new List<VisualCoverageSignal>();

        foreach (var root in ScanRoots)
        {
            var absoluteRoot = Path.Combine(repositoryRoot, root);
            // A scan root that does not exist is skipped without error.
            if (!Directory.Exists(absoluteRoot)) continue;

            foreach (var pattern in SourcePatterns)
            {
                foreach (var filePath in Directory.EnumerateFiles(absoluteRoot, pattern, SearchOption.AllDirectories))
                {
                    // The relative path uses forward slashes, which the infrastructure check and
                    // the registered sources compare against, while the generated-output check
                    // below uses the absolute path.
                    var relativePath = NormalizeRelativePath(repositoryRoot, filePath);
                    if (IsGeneratedOrBuildOutput(filePath)) continue;
                    if (IsCoverageInfrastructure(relativePath)) continue;
                    if (!TryReadSource(filePath, out var text)) continue;

                    AddFileSignals(signals, relativePath, text);
                }
            }
        }

        // Signals are deduplicated on category, source and signal text, keeping the first. A file
        // that references the same widget key many times therefore yields a single signal.
        return signals
            .GroupBy(
                signal => $"{signal.Category}|{signal.Source}|{signal.Signal}",
                StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
    }

    private static void AddFileSignals(List<VisualCoverageSignal> signals, string relativePath, string text)
    {
        if (ContainsWindowDeclaration(relativePath, text))
        {
            signals.Add(new VisualCoverageSignal(
                "窗口/弹窗",
                relativePath,
                "Window or GalvaRiaWindow",
                "业务页面巡检 / 已迁移 Modal / 非Modal"));
        }

        // These are plain substring tests, so matches inside comments or string literals also
        // produce a signal.
        if (ContainsAny(text, "new Popup", "new FxPopup", "<Popup", "FxPopover", "ContextMenu", "ToolTip.SetTip"))
        {
            signals.Add(new VisualCoverageSignal(
                "浮层/菜单/提示",
                relativePath,
                "Popup, ContextMenu, Popover or ToolTip",
                "窗口浮层 / 一级页面状态"));
        }

        if (ContainsAny(text, "PointerEntered", "PointerExited", "HoverBackground", "HoverForeground", ".Hover()"))
        {
            signals.Add(new VisualCoverageSignal(
                "Hover/交互态",
                relativePath,
                "Pointer hover or explicit hover styling",
                "交互状态 / 页面状态"));
        }

        var hasDirectWidgetKeyUsage = false;
        foreach (Match match in WidgetKeyReferenceRegex.Matches(text))
        {
            // Group 1 is the keys class and group 2 the member. A reference counts only if the
            // reflected map holds that path, so members that are not strings, or are blank, are
            // ignored.
            var source = match.Groups[1].Value + "." + match.Groups[2].Value;
            if (!WidgetKeyValuesByMemberPath.Value.ContainsKey(source)) continue;

            hasDirectWidgetKeyUsage = true;
            signals.Add(new VisualCoverageSignal(
                "Widget入口",
                relativePath,
                source,
                "Widget实例巡检"));
        }

        // The generic CreateWidget signal is added only when the file has no recognized key
        // reference and is not the listed dynamic widget host. A file that already reports
        // specific keys does not also get this signal.
        if (!hasDirectWidgetKeyUsage &&
            text.Contains("ModuleHost.CreateWidget", StringComparison.Ordinal) &&
            !IsDynamicWidgetHost(relativePath))
        {
            signals.Add(new VisualCoverageSignal(
                "Widget入口",
                relativePath,
                "ModuleHost.CreateWidget",
                "Widget实例巡检"));
        }
    }

    private static bool IsCovered(VisualCoverageSignal signal, IReadOnlyList<VisualCoverageEntry> registered)
    {
        return registered.Any(entry => CoversSignal(entry, signal));
    }

    /// <summary>
    /// The rules are checked in order. An empty registered source never covers anything. A
    /// "WidgetKey:" source covers only widget-entry signals with the same key value. A "src/"
    /// source covers its own file and its .axaml peer, and also descendants when the conditions
    /// below hold.
    /// </summary>
    private static bool CoversSignal(VisualCoverageEntry entry, VisualCoverageSignal signal)
    {
        var registeredSource = NormalizeSource(entry.Source);
        if (string.IsNullOrWhiteSpace(registeredSource)) return false;

        if (registeredSource.StartsWith("WidgetKey:", StringComparison.OrdinalIgnoreCase))
        {
            if (!signal.Category.Equals("Widget入口", StringComparison.Ordinal)) return false;

            // For example, "WidgetKey: orders.list " yields "orders.list". The prefix is matched
            // case-insensitively, but the key value is compared ordinally.
            var registeredKeyValue = registeredSource["WidgetKey:".Length..].Trim();
            return WidgetKeyValuesByMemberPath.Value.TryGetValue(signal.Signal, out var signalKeyValue) &&
                   string.Equals(signalKeyValue, registeredKeyValue, StringComparison.Ordinal);
        }

        // Any source that is neither a WidgetKey reference nor a case-sensitive "src/" path never
        // covers a signal.
        if (!registeredSource.StartsWith("src/", StringComparison.Ordinal)) return false;
        if (SourcesMatch(registeredSource, signal.Source)) return true;

        // A page registration covers its nested source only when it explicitly
        // declares evidence for the signal's category.
        return entry.IsCaptureTarget &&
               IsDescendantSource(registeredSource, signal.Source) &&
               DeclaresCategoryEvidence(entry, signal.Category);
    }

    private static bool IsDescendantSource(string registeredSource, string signalSource)
    {
        // The trailing slash stops "src/Pages/Trade" from covering "src/Pages/TradeHistory/x.cs";
        // TrimEnd first keeps an existing slash from doubling.
        var registeredDirectory = registeredSource.TrimEnd('/') + "/";
        return signalSource.StartsWith(registeredDirectory, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only the hover and popup categories can be covered through a directory. Window and widget
    /// signals need an exact source or key match.
    /// </summary>
    private static bool DeclaresCategoryEvidence(VisualCoverageEntry entry, string category)
    {
        // The keyword tests are ordinal, so only the spellings listed below match; for example,
        // "HOVER" would not count as hover evidence.
        var evidenceText = entry.State + " " + entry.Trigger;

        return category switch
        {
            "Hover/交互态" => ContainsAny(
                evidenceText,
                "hover", "Hover", "悬停", "移动鼠标", "交互态"),
            "浮层/菜单/提示" => ContainsAny(
                evidenceText,
                "Popup", "Popover", "Tooltip", "浮层", "菜单", "右键", "提示", "下拉"),
            _ => false
        };
    }

    private static bool SourcesMatch(string registeredSource, string signalSource)
    {
        if (signalSource.Equals(registeredSource, StringComparison.Ordinal)) return true;

        return GetAxamlPeerSource(registeredSource)
                   .Equals(signalSource, StringComparison.Ordinal) ||
               GetAxamlPeerSource(signalSource)
                   .Equals(registeredSource, StringComparison.Ordinal);
    }

    private static string GetAxamlPeerSource(string source)
    {
        // "Foo.axaml.cs" becomes "Foo.axaml", so a registration of either the markup file or its
        // code-behind covers the other.
        return source.EndsWith(".axaml.cs", StringComparison.OrdinalIgnoreCase)
            ? source[..^3]
            : source;
    }

    private static bool ContainsWindowDeclaration(string relativePath, string text)
    {
        if (relativePath.EndsWith(".axaml", StringComparison.OrdinalIgnoreCase) &&
            text.Contains("<Window", StringComparison.Ordinal))
        {
            return true;
        }

        // The source is checked line by line. The class keyword and the base type must be on the
        // same line, and abstract classes are skipped.
        using var reader = new StringReader(text);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (!line.Contains(" class ", StringComparison.Ordinal)) continue;
            if (line.Contains(" abstract class ", StringComparison.Ordinal)) continue;
            if (!ContainsAny(
                    line,
                    ": GalvaRiaWindow",
                    ": GalvaRiaDialogWindow",
                    ": GalvaRiaModalDialogWindow",
                    ": Window")) continue;

            return true;
        }

        return false;
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        return values.Any(value => text.Contains(value, StringComparison.Ordinal));
    }

    private static bool IsGeneratedOrBuildOutput(string filePath)
    {
        // Build output is recognized by a bin or obj directory segment with the platform separator
        // on both sides. Generated code is recognized by a .g.cs or .g.i.cs suffix.
        return filePath.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
               filePath.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
               filePath.EndsWith(".g.cs", StringComparison.OrdinalIgnoreCase) ||
               filePath.EndsWith(".g.i.cs", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsCoverageInfrastructure(string relativePath)
    {
        // This file is excluded because its own text contains every marker string it searches for
        // and would otherwise report itself.
        if (relativePath.Equals("src/GalvaRia.Product/Diagnostics/VisualCoverageRegistry.cs", StringComparison.Ordinal)) return true;
        return relativePath.EndsWith("Installer.cs", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDynamicWidgetHost(string relativePath)
    {
        return relativePath.Equals("src/GalvaRia.Product/DiyPage/Docking/DiyFloatingWindow.cs", StringComparison.Ordinal);
    }

    /// <summary>
    /// Only I/O and access errors are caught, and they cause the file to be skipped; any other
    /// exception propagates out of the scan.
    /// </summary>
    private static bool TryReadSource(string filePath, out string text)
    {
        try
        {
            text = File.ReadAllText(filePath);
            return true;
        }
        catch (IOException)
        {
            text = string.Empty;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            text = string.Empty;
            return false;
        }
    }

    private static string NormalizeRelativePath(string repositoryRoot, string filePath)
    {
        return NormalizeSource(Path.GetRelativePath(repositoryRoot, filePath));
    }

    private static string NormalizeSource(string source)
    {
        // Backslashes are turned into slashes so that Windows relative paths compare ordinally
        // with registered sources written with forward slashes.
        return source.Replace('\\', '/').Trim();
    }

    /// <summary>
    /// These roots are relative to the repository root and use forward slashes; Path.Combine
    /// accepts that form on any platform.
    /// </summary>
    private static readonly string[] ScanRoots =
    {
        "src/GalvaRia.Product",
        "src/GalvaRia.CompositeControl",
        "src/GalvaRia.Widgets",
        "src/GalvaRia.Trade.Widgets"
    };

    private static readonly string[] SourcePatterns = { "*.cs", "*.axaml" };

    /// <summary>
    /// The \b keeps "WidgetKeys" from matching inside "TradeWidgetKeys", so each reference is
    /// attributed to its own class. A qualified "Business.WidgetKeys.X" still matches, because the
    /// dot counts as a word boundary.
    /// </summary>
    private static readonly Regex WidgetKeyReferenceRegex =
        new(@"\b(WidgetKeys|TradeWidgetKeys)\.([A-Za-z_]\w*)", RegexOptions.Compiled);

    /// <summary>
    /// Lazy delays the reflection until the first scan or coverage check needs the map, and then
    /// builds it only once.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> WidgetKeyValuesByMemberPath =
        new(BuildWidgetKeyValueMap);
}
