/*
 * Builds the parts of the component library panel that preflight a design token JSON file, launch
 * a separate gallery preview and run design acceptance. A token file reaches the preflight in one
 * of two ways: the path box with the preflight button, or a drop on the drop zone. Both call
 * RefreshFigmaTokenPreflight, which analyses the file and rebuilds the preflight card and the
 * shared tool status. The analysis walks the JSON tree for token-like objects, normalizes their
 * keys and compares them with the component keys from the repository's theme token manifest.
 * CreateFigmaPreflightPanel must have run before a refresh can show anything, because it creates
 * the host the refresh writes into. The acceptance wizard works on the shared checklist items and
 * marks them all checked only when the toolbench run exits with code 0.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Util;

using static GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryGovernanceAnalyzer;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    #region Governance / Figma / Acceptance / Report

    /// <summary>
    /// Creates the small button that runs a preflight on whatever path is in the path box; it only
    /// analyses and does not generate anything.
    /// </summary>
    private FxButton CreateFigmaTokenPreflightButton()
    {
        FxButton button = new()
        {
            Content = "预检",
            Size = GalvaRiaControlSize.Small,
            LeadingIconKey = FigmaIconKeys.CommonSearch24
        };
        button.Click += (_, _) =>
        {
            // A null path box and a null text both become an empty string, so a blank path ends in
            // the warning rather than an exception.
            string path = _governanceFigmaTokenPathBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(path))
            {
                SetGovernanceToolStatus("请先选择或拖入 Figma token JSON 文件。", "Brush.StatusWarning100");
                return;
            }

            RefreshFigmaTokenPreflight(path);
        };
        return button;
    }

    private Control CreateFigmaPreflightPanel()
    {
        // The host is kept in a field so later refreshes can clear and refill it; until this runs,
        // RefreshFigmaTokenPreflight finds it null and shows nothing.
        _governanceFigmaPreflightHost = new FxStackPanel { Spacing = 6 };
        _governanceFigmaPreflightHost.Children.Add(CreateGovernanceSecondaryText("预检会先读取 JSON 结构、统计 token 类型、识别缺失 value、覆盖、新增、缺失现有和重复 key；确认无误后再生成。"));
        return CreatePreviewCard("Figma 导入预检", _governanceFigmaPreflightHost);
    }

    /// <summary>
    /// Rebuilds the card on each call: a tag row of counts, the detail line, up to 10 conflict
    /// lines and up to 8 token samples. It then copies the detail into the shared status with a
    /// success or warning brush.
    /// </summary>
    private void RefreshFigmaTokenPreflight(string path)
    {
        FigmaPreflightSummary summary = AnalyzeFigmaTokenFile(path);
        // The file is analysed before this check, so with no host the result is discarded and the
        // tool status is not updated either.
        if (_governanceFigmaPreflightHost is null)
        {
            return;
        }

        // Clearing first means a repeated preflight replaces the previous result instead of
        // appending to it.
        _governanceFigmaPreflightHost.Children.Clear();
        _governanceFigmaPreflightHost.Children.Add(CreatePreviewTagWrap(
            [
                summary.IsValid ? "结构可用" : "需要处理",
                $"Token {summary.TokenCount}",
                $"Color {summary.ColorCount}",
                $"Dimension {summary.DimensionCount}",
                $"Component {summary.ComponentCount}",
                $"缺 value {summary.MissingValueCount}",
                $"新增 {summary.NewTokenCount}",
                $"覆盖 {summary.ExistingTokenCount}",
                $"缺失现有 {summary.PotentialRemoveCount}",
                $"重复 {summary.DuplicateKeyCount}"
            ],
            string.Empty));
        _governanceFigmaPreflightHost.Children.Add(CreateGovernanceSecondaryText(summary.Detail));
        if (summary.ConflictSamples.Count > 0)
        {
            _governanceFigmaPreflightHost.Children.Add(CreatePreviewSubsectionLabel("冲突预览"));
            // BuildFigmaConflictSamples can return up to 12 lines, 3 per category. When all four
            // categories are full, the last two duplicate-key lines are cut here.
            foreach (string item in summary.ConflictSamples.Take(10))
            {
                _governanceFigmaPreflightHost.Children.Add(CreateGovernanceSecondaryText(item));
            }
        }

        _governanceFigmaPreflightHost.Children.Add(CreatePreviewSubsectionLabel("样本"));
        foreach (string item in summary.Samples.Take(8))
        {
            _governanceFigmaPreflightHost.Children.Add(CreateGovernanceSecondaryText(item));
        }

        SetGovernanceToolStatus(summary.Detail, summary.IsValid ? "Brush.StatusSuccess100" : "Brush.StatusWarning100");
    }

    /// <summary>
    /// When the file is missing, or when reading or parsing throws, this returns a summary with
    /// IsValid false and all counts zero. The exception message goes into the detail text.
    /// </summary>
    private FigmaPreflightSummary AnalyzeFigmaTokenFile(string path)
    {
        if (!File.Exists(path))
        {
            return new FigmaPreflightSummary(false, 0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>(), "文件不存在，请重新选择 Figma token JSON。");
        }

        try
        {
            using JsonDocument document = JsonHelper.ParseDocument(File.ReadAllText(path, Encoding.UTF8));
            List<(string Key, string Type, string Value)> tokens = [];
            // Tokens are gathered with duplicates kept, so the list length is the raw token count,
            // while importedKeys below holds only distinct keys.
            CollectFigmaPreflightTokens(document.RootElement, tokens);
            HashSet<string> manifestKeys = ReadManifestComponentKeysForPreflight();
            // Keys are already normalized by the collector and blank ones are dropped, so existing
            // plus new always equals the number of distinct keys. Example: manifest {a, b} and
            // file {b, c} give existing 1 (b), new 1 (c) and potential remove 1 (a).
            HashSet<string> importedKeys = tokens
                .Select(token => token.Key)
                .Where(key => !string.IsNullOrWhiteSpace(key))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Counts keys that occur more than once, not the extra occurrences: a key that appears
            // three times adds 1.
            int duplicateKeyCount = tokens
                .GroupBy(token => token.Key, StringComparer.OrdinalIgnoreCase)
                .Count(group => group.Count() > 1);
            int existingTokenCount = importedKeys.Count(key => manifestKeys.Contains(key));
            int newTokenCount = importedKeys.Count(key => !manifestKeys.Contains(key));
            int potentialRemoveCount = manifestKeys.Count(key => !importedKeys.Contains(key));
            // A value given as a JSON number or object is read as empty, so it counts as missing
            // here.
            int missingValueCount = tokens.Count(token => string.IsNullOrWhiteSpace(token.Value));
            int colorCount = tokens.Count(token => string.Equals(token.Type, "color", StringComparison.OrdinalIgnoreCase));
            int dimensionCount = tokens.Count(token => string.Equals(token.Type, "dimension", StringComparison.OrdinalIgnoreCase));
            int componentCount = tokens.Count(token => string.Equals(token.Type, "component", StringComparison.OrdinalIgnoreCase));
            // Only an empty token list, a missing value or a duplicate key blocks generation. New
            // tokens and manifest keys absent from the file are reported but do not block it.
            // Example: 3 tokens with one blank value fail.
            bool canGenerate = tokens.Count > 0 && missingValueCount == 0 && duplicateKeyCount == 0;
            string detail = canGenerate
                ? $"预检通过：识别到 {tokens.Count} 个 token，新增 {newTokenCount}，覆盖 {existingTokenCount}，可以生成预览输出。"
                : $"预检未通过：识别到 {tokens.Count} 个 token，缺 value {missingValueCount}，重复 key {duplicateKeyCount}。";
            return new FigmaPreflightSummary(
                canGenerate,
                tokens.Count,
                colorCount,
                dimensionCount,
                componentCount,
                missingValueCount,
                newTokenCount,
                existingTokenCount,
                potentialRemoveCount,
                duplicateKeyCount,
                tokens.Take(8).Select(token => $"{token.Key} · {token.Type} · {token.Value}").ToArray(),
                BuildFigmaConflictSamples(tokens, importedKeys, manifestKeys),
                detail);
        }
        catch (Exception ex)
        {
            return new FigmaPreflightSummary(false, 0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>(), $"JSON 解析失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Reads the key of each entry in the manifest's components array and normalizes it like
    /// imported keys, so the two sets compare directly. Any failure returns what was collected so
    /// far, usually an empty set: no repository root, no manifest, a missing or non-array
    /// components property, or a parse error. With an empty set, every imported key counts as new
    /// and nothing as potentially removed.
    /// </summary>
    private static HashSet<string> ReadManifestComponentKeysForPreflight()
    {
        HashSet<string> result = new(StringComparer.OrdinalIgnoreCase);
        string root = TryFindRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            return result;
        }

        string manifestPath = Path.Combine(root, "src", "GalvaRia.UI", "DesignTokens", "fx-component-theme-tokens.manifest.json");
        if (!File.Exists(manifestPath))
        {
            return result;
        }

        try
        {
            using JsonDocument document = JsonHelper.ParseDocument(File.ReadAllText(manifestPath, Encoding.UTF8));
            if (!document.RootElement.TryGetProperty("components", out JsonElement components) ||
                components.ValueKind != JsonValueKind.Array)
            {
                return result;
            }

            foreach (JsonElement item in components.EnumerateArray())
            {
                string key = ReadJsonStringProperty(item, "key");
                if (!string.IsNullOrWhiteSpace(key))
                {
                    // Normalizing here keeps a manifest key such as "Button/Primary" equal to the
                    // same key after import.
                    result.Add(NormalizeFigmaPreflightTokenKey(key));
                }
            }
        }
        catch
        {
            return result;
        }

        return result;
    }

    /// <summary>
    /// Builds at most 12 lines: up to 3 overwritten keys, 3 new keys, 3 manifest keys absent from
    /// the file and 3 duplicate keys with their occurrence count. The first three of each category
    /// follow the sets' enumeration order, not the order of the file.
    /// </summary>
    private static string[] BuildFigmaConflictSamples(
        IReadOnlyList<(string Key, string Type, string Value)> tokens,
        HashSet<string> importedKeys,
        HashSet<string> manifestKeys)
    {
        List<string> samples = [];
        samples.AddRange(importedKeys.Where(key => manifestKeys.Contains(key)).Take(3).Select(key => $"覆盖现有：{key}"));
        samples.AddRange(importedKeys.Where(key => !manifestKeys.Contains(key)).Take(3).Select(key => $"新增 token：{key}"));
        samples.AddRange(manifestKeys.Where(key => !importedKeys.Contains(key)).Take(3).Select(key => $"导入文件未包含现有 token：{key}"));
        samples.AddRange(tokens
            .GroupBy(token => token.Key, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1)
            .Take(3)
            .Select(group => $"重复 key：{group.Key} x{group.Count()}"));
        return samples.ToArray();
    }

    /// <summary>
    /// Recursively walks arrays and objects and ignores scalars. Any object with a non-blank string
    /// key, name or token property becomes a token. Its properties are still walked afterwards, so
    /// token objects nested inside a token are collected too.
    /// </summary>
    private static void CollectFigmaPreflightTokens(JsonElement element, ICollection<(string Key, string Type, string Value)> result)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in element.EnumerateArray())
            {
                CollectFigmaPreflightTokens(item, result);
            }

            return;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        // The fallback applies only when a property is absent or not a string. An empty-string key
        // yields "" and stops the chain, so that object is skipped even if it has a name.
        string key = ReadJsonStringProperty(element, "key") ?? ReadJsonStringProperty(element, "name") ?? ReadJsonStringProperty(element, "token") ?? string.Empty;
        string value = ReadJsonStringProperty(element, "value") ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(key))
        {
            // An explicit string type wins, even an empty one, and inference sees the raw key
            // before normalization. Example: key "Spacing/Small" with value "8" and no type
            // contains "spacing", so it becomes "dimension" and is stored as "spacing.small".
            string type = ReadJsonStringProperty(element, "type") ?? InferFigmaPreflightTokenType(key, value);
            result.Add((NormalizeFigmaPreflightTokenKey(key), type, value));
        }

        foreach (JsonProperty property in element.EnumerateObject())
        {
            CollectFigmaPreflightTokens(property.Value, result);
        }
    }

    /// <summary>
    /// Returns null when the property is missing or is not a JSON string, and the string itself
    /// otherwise; this is what lets callers chain fallbacks with ??.
    /// </summary>
    private static string ReadJsonStringProperty(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : null;
    }

    private static string NormalizeFigmaPreflightTokenKey(string key)
    {
        // Example: " Color/Primary Main " becomes "color.primary.main": it is trimmed, slashes and
        // spaces turn into dots, then it is lowercased.
        return key.Trim().Replace('/', '.').Replace(' ', '.').ToLowerInvariant();
    }

    /// <summary>
    /// The checks run in this order: color by key prefix or a value starting with "#", then
    /// dimension by keywords in the key, otherwise component. A key such as "color.size" is
    /// therefore color, not dimension.
    /// </summary>
    private static string InferFigmaPreflightTokenType(string key, string value)
    {
        if (key.StartsWith("color.", StringComparison.OrdinalIgnoreCase) || value.StartsWith("#", StringComparison.Ordinal))
        {
            return "color";
        }

        if (key.Contains("radius", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("spacing", StringComparison.OrdinalIgnoreCase) ||
            key.Contains("size", StringComparison.OrdinalIgnoreCase))
        {
            return "dimension";
        }

        return "component";
    }

    /// <summary>
    /// The button runs the gallery project with dotnet run from the repository root as a separate
    /// process. It reports a warning when the root or the project file cannot be found and an error
    /// when starting throws.
    /// </summary>
    private FxButton CreateDetachedGalleryButton()
    {
        FxButton button = new()
        {
            Content = "打开 Gallery 预览",
            LeadingIconKey = FigmaIconKeys.CommonViewGrid24,
            Size = GalvaRiaControlSize.Small,
            Margin = new Thickness(0, 0, 8, 8)
        };
        button.Click += (_, _) =>
        {
            try
            {
                string root = TryFindRepositoryRoot();
                if (string.IsNullOrWhiteSpace(root))
                {
                    SetGovernanceToolStatus("未找到 Gallery 项目，无法打开独立预览。", "Brush.StatusWarning100");
                    return;
                }

                string project = Path.Combine(root, "src", "GalvaRia.UI.Gallery", "GalvaRia.UI.Gallery.csproj");
                if (!File.Exists(project))
                {
                    SetGovernanceToolStatus("未找到 Gallery 项目，无法打开独立预览。", "Brush.StatusWarning100");
                    return;
                }

                ProcessStartInfo startInfo = new("dotnet", $"run --project {QuoteCommandArgument(project)}")
                {
                    WorkingDirectory = root,
                    UseShellExecute = false
                };
                // Disposing only releases the Process handle and does not stop the gallery. The
                // panel neither waits for it nor checks that it builds, so the info status only
                // means the process was started.
                Process.Start(startInfo)?.Dispose();
                SetGovernanceToolStatus("已打开 Gallery 独立预览。", "Brush.StatusInfo100");
            }
            catch (Exception ex)
            {
                SetGovernanceToolStatus($"打开 Gallery 失败：{ex.Message}", "Brush.StatusError100");
            }
        };
        return button;
    }

    /// <summary>
    /// Builds a bordered drop target; dropping a .json file fills the path box and runs the
    /// preflight at once.
    /// </summary>
    private Control CreateFigmaTokenDropZone()
    {
        FxTextBlock title = new() { Text = "拖入 Figma token JSON", FontWeight = FontWeight.Medium };
        FxTextBlock detail = new()
        {
            Text = "把设计导出的 token 文件直接拖到这里，组件库会自动填入路径并等待生成。",
            TextWrapping = TextWrapping.Wrap
        };
        detail.SetForegroundKey("Brush.TextSecondary");
        detail.SetFontSizeKey(FontKeys.Smaller);
        FxBorder zone = new()
        {
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 4,
                Children = { title, detail }
            }
        };
        zone.SetBackgroundKey("Brush.SurfaceSecondary");
        zone.SetBorderBrushKey("Brush.Border04");
        DragDrop.SetAllowDrop(zone, true);
        // The final true registers the handler for events already marked handled, so drag-over and
        // drop still arrive when an inner element handled them first.
        zone.AddHandler(DragDrop.DragOverEvent, OnFigmaTokenDragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        zone.AddHandler(DragDrop.DropEvent, OnFigmaTokenDrop, RoutingStrategies.Direct | RoutingStrategies.Bubble, true);
        return zone;
    }

    private void OnFigmaTokenDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered only when the drag carries files, so other kinds of data show as not
        // droppable.
        e.DragEffects = e.DataTransfer?.Contains(DataFormat.File) == true
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Non-file data is refused with None. For files, the single path from TryGetFile must exist
    /// and end in .json, otherwise a warning is shown. A refused path still ends with Copy and
    /// handled.
    /// </summary>
    private void OnFigmaTokenDrop(object? sender, DragEventArgs e)
    {
        if (e.DataTransfer?.Contains(DataFormat.File) != true)
        {
            e.DragEffects = DragDropEffects.None;
            e.Handled = true;
            return;
        }

        string path = e.DataTransfer.TryGetFile()?.Path.LocalPath ?? string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            SetGovernanceToolStatus("未能识别拖入文件路径，请改用选择文件。", "Brush.StatusWarning100");
        }
        else if (!path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            SetGovernanceToolStatus("Figma token 导入只接受 JSON 文件。", "Brush.StatusWarning100");
        }
        else
        {
            // The path box is set before the preflight so the shown path matches the analysed
            // file, and the preflight button later reuses it.
            _governanceFigmaTokenPathBox.Text = path;
            SetGovernanceToolStatus($"已导入：{path}", "Brush.StatusInfo100");
            RefreshFigmaTokenPreflight(path);
        }

        e.DragEffects = DragDropEffects.Copy;
        e.Handled = true;
    }

    /// <summary>
    /// Creates the acceptance card. The progress text and checklist host are created before the
    /// first RefreshGovernanceAcceptanceChecklist call, so the first render has targets to write
    /// to.
    /// </summary>
    private Control CreateGovernanceAcceptanceWizard()
    {
        _governanceAcceptanceProgressText = new FxTextBlock { TextWrapping = TextWrapping.Wrap };
        _governanceAcceptanceProgressText.SetForegroundKey("Brush.TextSecondary");
        _governanceAutoAcceptanceStatus = new FxTextBlock
        {
            Text = "自动巡检会串联主题、状态、密度、长文本、空态和视觉回归报告。",
            TextWrapping = TextWrapping.Wrap
        };
        _governanceAutoAcceptanceStatus.SetForegroundKey("Brush.TextSecondary");
        _governanceAutoAcceptanceStatus.SetFontSizeKey(FontKeys.Smaller);
        _governanceAcceptanceChecklistHost = new FxStackPanel { Spacing = 6 };
        RefreshGovernanceAcceptanceChecklist();

        FxButton autoButton = new()
        {
            Content = "一键验收巡检",
            LeadingIconKey = FigmaIconKeys.CommonRefresh24,
            Size = GalvaRiaControlSize.Small,
            Variant = GalvaRiaButtonVariant.Primary
        };
        autoButton.Click += async (_, _) =>
        {
            // Disabling the button stops a second click from starting an overlapping toolbench
            // run; finally re-enables it even when the run throws.
            autoButton.IsEnabled = false;
            try
            {
                await RunAutoAcceptanceAsync();
            }
            catch (Exception ex)
            {
                SetGovernanceToolStatus($"自动验收巡检失败：{ex.Message}", "Brush.StatusError100");
            }
            finally
            {
                autoButton.IsEnabled = true;
            }
        };

        FxButton resetButton = new()
        {
            Content = "重置验收",
            LeadingIconKey = FigmaIconKeys.CommonRefresh24,
            Size = GalvaRiaControlSize.Small
        };
        resetButton.Click += (_, _) =>
        {
            // Only unchecks the items; the auto-acceptance status text keeps its last message.
            foreach (GovernanceChecklistItem item in _governanceChecklist)
            {
                item.IsChecked = false;
            }

            RefreshGovernanceAcceptanceChecklist();
        };
        FxStackPanel content = new() { Spacing = 8 };
        content.Children.Add(CreatePreviewSubsectionLabel("设计验收向导"));
        content.Children.Add(_governanceAcceptanceProgressText);
        content.Children.Add(_governanceAutoAcceptanceStatus);
        content.Children.Add(_governanceAcceptanceChecklistHost);
        content.Children.Add(autoButton);
        content.Children.Add(resetButton);
        return CreatePreviewCard("验收清单", content);
    }

    /// <summary>
    /// Runs the visual-full toolbench command, which writes a markdown report under
    /// artifacts/ui-visual, then updates the checklist and the status text from the exit code.
    /// </summary>
    private async Task RunAutoAcceptanceAsync()
    {
        if (_governanceAutoAcceptanceStatus is not null)
        {
            _governanceAutoAcceptanceStatus.Text = "自动巡检运行中：正在生成视觉验收报告。";
            _governanceAutoAcceptanceStatus.SetForegroundKey("Brush.TextSecondary");
        }

        ToolbenchRunResult result = await RunToolbenchAsync("自动验收巡检", "visual-full --threshold 0.001 --markdown artifacts/ui-visual/component-library-acceptance-report.md");
        if (result.ExitCode == 0)
        {
            // A zero exit code checks every item; a non-zero code leaves the items as they were
            // rather than unchecking them.
            foreach (GovernanceChecklistItem item in _governanceChecklist)
            {
                item.IsChecked = true;
            }
        }

        // The refresh runs on both outcomes, so the progress text always matches the current
        // checklist.
        RefreshGovernanceAcceptanceChecklist();
        if (_governanceAutoAcceptanceStatus is not null)
        {
            _governanceAutoAcceptanceStatus.Text = result.ExitCode == 0
                ? "自动巡检已完成：主题、状态、字号密度、长文本、空态和视觉回归报告已进入报告中心。"
                : "自动巡检未通过：请在报告中心查看视觉回归报告。";
            _governanceAutoAcceptanceStatus.SetForegroundKey(result.ExitCode == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100");
        }
    }
    #endregion
}
