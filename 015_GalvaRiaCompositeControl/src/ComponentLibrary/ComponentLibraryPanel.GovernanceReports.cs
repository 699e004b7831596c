/*
 * Builds the governance "report center" card and the markdown design-change handoff package for
 * the component library panel. Report history is one shared list, newest entry first, deduplicated
 * by path and title and capped at eight entries, and the host panel shows the first five. Entries
 * come from three known artifact files under the repository root, from generating the package, and
 * from toolbench runs launched through `dotnet run`. Deleting or clearing removes entries and,
 * where asked, the files on disk. The package draws on a fresh debt scan, the token manifest,
 * quality scores, the token heatmap, a Figma preflight, the acceptance checklist and the recent
 * history.
 */
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GalvaRia.UI;

using static GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryGovernanceAnalyzer;
using static GalvaRia.UI.DiagnosticLogTextFormatter;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// The history host must be assigned before the refresh at the end of this method, because
    /// RefreshGovernanceReportHistory returns without rendering while the host is null.
    /// </summary>
    private Control CreateGovernanceReportCenter()
    {
        _governanceReportHistoryHost = new FxStackPanel { Spacing = 6 };

        var refreshButton = new FxButton
        {
            Content = "刷新报告",
            LeadingIconKey = FigmaIconKeys.CommonRefresh24,
            Size = GalvaRiaControlSize.Small
        };
        // Re-adding files that are already listed moves their entries back to the top instead of
        // duplicating them, because AddGovernanceReportHistory removes matching entries first.
        refreshButton.Click += (_, _) => RefreshGovernanceReportHistoryFromFiles();

        var copyPackageButton = new FxButton
        {
            Content = "复制交付包",
            LeadingIconKey = FigmaIconKeys.CommonDownload24,
            Size = GalvaRiaControlSize.Small
        };
        copyPackageButton.Click += (_, _) =>
        {
            // The package is built fresh for the clipboard and no file is written;
            // GenerateDesignChangePackage is the path that persists it.
            CopyTextToClipboard(BuildDesignChangePackage());
            SetGovernanceToolStatus("已复制设计变更交付包。", "Brush.StatusInfo100");
        };

        var generatePackageButton = new FxButton
        {
            Content = "生成交付包",
            LeadingIconKey = FigmaIconKeys.CommonChecked24,
            Size = GalvaRiaControlSize.Small
        };
        generatePackageButton.Click += (_, _) => GenerateDesignChangePackage();

        var clearReportsButton = new FxButton
        {
            Content = "清空报告",
            LeadingIconKey = FigmaIconKeys.CommonDelete24,
            Size = GalvaRiaControlSize.Small,
            Variant = GalvaRiaButtonVariant.Primary
        };
        // Passing deleteFiles: true removes the report files on disk as well as the listed
        // entries.
        clearReportsButton.Click += (_, _) => ClearGovernanceReports(deleteFiles: true);

        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreatePreviewSubsectionLabel("报告中心"));
        panel.Children.Add(new FxTextBlock
        {
            Text = "这里汇总最近一次债务扫描、视觉回归、Figma token 生成报告，点击报告路径可复制。",
            TextWrapping = TextWrapping.Wrap
        });
        panel.Children.Add(new FxWrapPanel
        {
            Children =
            {
                refreshButton,
                copyPackageButton,
                generatePackageButton,
                clearReportsButton
            }
        });
        panel.Children.Add(_governanceReportHistoryHost);
        // Seeds the history from existing artifact files as soon as the card is created, so
        // reports from earlier sessions appear without a manual refresh.
        RefreshGovernanceReportHistoryFromFiles();

        return CreatePreviewCard(
            "报告与历史",
            panel);
    }

    /// <summary>
    /// Writes the package to artifacts/ui-handoff/design-change-package.md under the repository
    /// root, replacing any earlier copy, then records it in the history with the current local
    /// time. I/O exceptions from creating the directory or writing the file are not caught here.
    /// </summary>
    private void GenerateDesignChangePackage()
    {
        var root = TryFindRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            SetGovernanceToolStatus("未找到仓库根目录，无法生成设计变更交付包。", "Brush.StatusWarning100");
            return;
        }

        var outputDirectory = Path.Combine(root, "artifacts", "ui-handoff");
        var reportPath = Path.Combine(outputDirectory, "design-change-package.md");
        // Does nothing if the directory already exists, but it is needed on a fresh checkout
        // because WriteAllText does not create missing folders.
        Directory.CreateDirectory(outputDirectory);
        File.WriteAllText(reportPath, BuildDesignChangePackage(), Encoding.UTF8);

        AddGovernanceReportHistory(
            "设计变更交付包",
            "已生成",
            $"更新时间：{DateTime.Now:yyyy-MM-dd HH:mm}",
            reportPath,
            "Brush.StatusInfo100");
        SetGovernanceToolStatus("设计变更交付包已生成：" + reportPath, "Brush.StatusSuccess100");
    }

    /// <summary>
    /// Each call reruns the debt scan and the manifest analysis, so both the copy action and the
    /// generate action pay the full scan cost.
    /// </summary>
    private string BuildDesignChangePackage()
    {
        // Seeds the checklist so that the acceptance line does not read 0/0 when the acceptance
        // panel has never been shown.
        EnsureGovernanceChecklist();
        var debtScan = ComponentLibraryGovernanceAnalyzer.ScanUiDebt();
        var manifest = ComponentLibraryGovernanceAnalyzer.AnalyzeTokenManifest();
        var qualityItems = BuildDesignQualityScoreItems(debtScan, manifest);
        var heatmapItems = BuildTokenHeatmapItems();
        var checkedCount = _governanceChecklist.Count(item => item.IsChecked);
        var figmaPath = _governanceFigmaTokenPathBox?.Text?.Trim() ?? string.Empty;
        // With no Figma path entered, a zeroed summary with empty sample lists stands in, and no
        // file is read.
        var preflight = string.IsNullOrWhiteSpace(figmaPath)
            ? new FigmaPreflightSummary(false, 0, 0, 0, 0, 0, 0, 0, 0, 0, [], [], "未选择 Figma token JSON。")
            : AnalyzeFigmaTokenFile(figmaPath);

        var builder = new StringBuilder();
        builder.AppendLine("# GalvaRia.UI 设计变更交付包");
        builder.AppendLine();
        builder.AppendLine($"生成时间：{DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        builder.AppendLine($"当前 Token：{_selectedPreviewTokenName ?? "未选择"}");
        builder.AppendLine($"验收进度：{checkedCount}/{_governanceChecklist.Count}");
        builder.AppendLine();

        builder.AppendLine("## 发布健康度");
        // The mean score is rounded with Math.Round's default to-even rule. For example, scores
        // 80, 91 and 95 average 88.67 and give 89, while 88.5 gives 88. The zero branch avoids
        // Average throwing on an empty sequence.
        builder.AppendLine($"总分：{(qualityItems.Count == 0 ? 0 : (int)Math.Round(qualityItems.Average(item => item.Score)))}/100");
        foreach (var item in qualityItems)
        {
            builder.AppendLine($"- {item.Title}：{item.Score}/100，{item.Detail}");
        }
        builder.AppendLine();

        builder.AppendLine("## 客户端接入治理");
        builder.AppendLine($"- 裸控件 {debtScan.BareAvaloniaControls} / 硬编码颜色 {debtScan.HardcodedColors} / 固定字号 {debtScan.FixedFontSizes} / 原生 Window {debtScan.NativeWindows}");
        // Only the first eight debt samples are listed, each followed by its client-access
        // suggestion.
        foreach (var sample in debtScan.Samples.Take(8))
        {
            builder.AppendLine($"- {sample}：{BuildClientAccessSuggestion(sample)}");
        }
        builder.AppendLine();

        builder.AppendLine("## 交互行为 Token 建议");
        foreach (var item in BuildInteractionBehaviorTokenItems())
        {
            builder.AppendLine($"- {item.Title}：{item.TokenSuggestion}，范围 {item.Scope}，风险 {item.Risk}");
        }
        builder.AppendLine();

        builder.AppendLine("## Token 影响 Top 5");
        foreach (var item in heatmapItems.Take(5))
        {
            builder.AppendLine($"- {item.TokenName}：{item.Risk}风险，组件 {item.ComponentCount}，直接绑定 {item.DirectCount}，默认 {item.DefaultValue}，当前 {item.CurrentValue}");
        }
        builder.AppendLine();

        builder.AppendLine("## Figma 导入预检");
        builder.AppendLine($"- 文件：{(string.IsNullOrWhiteSpace(figmaPath) ? "未选择" : figmaPath)}");
        builder.AppendLine($"- 结果：{preflight.Detail}");
        builder.AppendLine($"- 新增 {preflight.NewTokenCount} / 覆盖 {preflight.ExistingTokenCount} / 缺失现有 {preflight.PotentialRemoveCount} / 重复 {preflight.DuplicateKeyCount}");
        // At most six conflict samples from the preflight are listed.
        foreach (var item in preflight.ConflictSamples.Take(6))
        {
            builder.AppendLine($"- {item}");
        }
        builder.AppendLine();

        builder.AppendLine("## 验收清单");
        foreach (var item in _governanceChecklist)
        {
            // Uses markdown task-list syntax, so checked items render as ticked boxes.
            builder.AppendLine($"- [{(item.IsChecked ? "x" : " ")}] {item.Title}：{item.Detail}");
        }
        builder.AppendLine();

        builder.AppendLine("## 最近报告");
        // History is kept newest first, so Take(5) yields the five most recent reports.
        foreach (var item in _governanceReportHistory.Take(5))
        {
            builder.AppendLine($"- {item.Title} / {item.Status}：{item.ReportPath}");
        }

        return builder.ToString();
    }

    /// <summary>
    /// Seeds only when the list is empty, so repeated calls keep whatever the user has already
    /// checked. When it does seed, it adds five fixed items.
    /// </summary>
    private void EnsureGovernanceChecklist()
    {
        if (_governanceChecklist.Count > 0)
        {
            return;
        }

        _governanceChecklist.Add(new GovernanceChecklistItem(
            "主题覆盖",
            "经典黑 / 简洁白 / 晴空蓝 / 赤焰黑 / 清爽青 / 深邃蓝 / 活力绿 / 石墨灰八套主题均已预览。",
            FigmaIconKeys.CommonViewGrid24));
        _governanceChecklist.Add(new GovernanceChecklistItem(
            "交互状态",
            "Default / Hover / Pressed / Focus / Disabled / Selected 状态均已检查。",
            FigmaIconKeys.CommonChecked24));
        _governanceChecklist.Add(new GovernanceChecklistItem(
            "字号密度",
            "Compact / Regular / Comfortable 与缩放场景下未出现截断。",
            FigmaIconKeys.CommonGridTrade24));
        _governanceChecklist.Add(new GovernanceChecklistItem(
            "长文本与空态",
            "中文长文本、空数据、错误提示和禁用态都保留清晰层级。",
            FigmaIconKeys.CommonSetting24));
        _governanceChecklist.Add(new GovernanceChecklistItem(
            "视觉回归",
            "已运行视觉回归或更新基线，并确认 diff 结果符合预期。",
            FigmaIconKeys.CommonRefresh24));
    }

    /// <summary>
    /// Rebuilds every checkbox on each change, and the progress text is recomputed from the shared
    /// item objects, which are the single source of truth. Nothing is rendered until both host
    /// controls exist.
    /// </summary>
    private void RefreshGovernanceAcceptanceChecklist()
    {
        if (_governanceAcceptanceChecklistHost is null || _governanceAcceptanceProgressText is null)
        {
            return;
        }

        var checkedCount = _governanceChecklist.Count(item => item.IsChecked);
        _governanceAcceptanceProgressText.Text = $"验收进度：{checkedCount}/{_governanceChecklist.Count}";
        _governanceAcceptanceChecklistHost.Children.Clear();

        foreach (var item in _governanceChecklist)
        {
            var checkBox = new FxCheckBox
            {
                Content = CreateGovernanceChecklistContent(item),
                IsChecked = item.IsChecked
            };
            // The handler is attached after IsChecked is set in the initializer, so constructing
            // the box does not trigger a rebuild. Each lambda captures its own loop item, and the
            // rebuild it triggers replaces this checkbox.
            checkBox.IsCheckedChanged += (_, _) =>
            {
                item.IsChecked = checkBox.IsChecked == true;
                RefreshGovernanceAcceptanceChecklist();
            };
            _governanceAcceptanceChecklistHost.Children.Add(checkBox);
        }
    }

    private Control CreateGovernanceChecklistContent(GovernanceChecklistItem item)
    {
        var title = new FxTextBlock
        {
            Text = item.Title,
            FontWeight = FontWeight.Medium
        };
        var detail = new FxTextBlock
        {
            Text = item.Detail,
            TextWrapping = TextWrapping.Wrap
        };
        detail.SetForegroundKey("Brush.TextSecondary");
        detail.SetFontSizeKey(FontKeys.Smaller);

        return new FxStackPanel
        {
            Spacing = 2,
            Children =
            {
                title,
                detail
            }
        };
    }

    /// <summary>
    /// Checks three fixed artifact paths and skips any that are missing. It re-renders even when no
    /// repository root is found, so the empty-state text can appear.
    /// </summary>
    private void RefreshGovernanceReportHistoryFromFiles()
    {
        var root = TryFindRepositoryRoot();
        if (!string.IsNullOrWhiteSpace(root))
        {
            AddReportIfExists(
                root,
                "UI 债务报告",
                "已生成",
                "artifacts/ui-audit/component-library-report.md",
                "Brush.StatusInfo100");
            AddReportIfExists(
                root,
                "视觉回归报告",
                "已生成",
                "artifacts/ui-visual/component-library-report.md",
                "Brush.StatusInfo100");
            AddReportIfExists(
                root,
                "Figma Token 输出",
                "已生成",
                "artifacts/ui-token-generated/figma-component-theme-tokens.manifest.json",
                "Brush.StatusInfo100");
        }

        RefreshGovernanceReportHistory();
    }

    private void AddReportIfExists(string root, string title, string status, string relativePath, string accentKey)
    {
        var path = Path.Combine(root, relativePath);
        // A missing file is skipped silently, which leaves any existing history entry for it in
        // place.
        if (!File.Exists(path))
        {
            return;
        }

        var file = new FileInfo(path);
        // The detail line carries the file's last write time in local time, not the time of this
        // scan.
        AddGovernanceReportHistory(
            title,
            status,
            $"更新时间：{file.LastWriteTime:yyyy-MM-dd HH:mm}",
            path,
            accentKey);
    }

    /// <summary>
    /// Two entries count as the same when their paths match ignoring case and their titles match
    /// exactly. A null path equals another null path, so untitled-path entries with the same title
    /// also replace each other. The new entry goes to index 0 and the list is then cut to eight.
    /// </summary>
    private void AddGovernanceReportHistory(string title, string status, string detail, string? reportPath, string accentKey)
    {
        _governanceReportHistory.RemoveAll(item =>
            string.Equals(item.ReportPath, reportPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(item.Title, title, StringComparison.Ordinal));
        _governanceReportHistory.Insert(0, new GovernanceReportHistoryItem(title, status, detail, reportPath, accentKey));
        if (_governanceReportHistory.Count > 8)
        {
            // For example, nine entries after an insert become eight, with the oldest one at index
            // 8 removed.
            _governanceReportHistory.RemoveRange(8, _governanceReportHistory.Count - 8);
        }

        RefreshGovernanceReportHistory();
    }

    /// <summary>
    /// Only the first five of up to eight entries are shown. The rest remain in the list, and a
    /// clear operation still deletes their files.
    /// </summary>
    private void RefreshGovernanceReportHistory()
    {
        if (_governanceReportHistoryHost is null)
        {
            return;
        }

        _governanceReportHistoryHost.Children.Clear();
        if (_governanceReportHistory.Count == 0)
        {
            var empty = new FxTextBlock
            {
                Text = "暂无报告。执行一次工具台动作后会自动出现在这里。",
                TextWrapping = TextWrapping.Wrap
            };
            empty.SetForegroundKey("Brush.TextSecondary");
            _governanceReportHistoryHost.Children.Add(empty);
            return;
        }

        foreach (var item in _governanceReportHistory.Take(5))
        {
            _governanceReportHistoryHost.Children.Add(CreateGovernanceReportHistoryCard(item));
        }
    }

    /// <summary>
    /// The accent key colours both the title and the border, so success, error and info entries can
    /// be told apart at a glance.
    /// </summary>
    private Control CreateGovernanceReportHistoryCard(GovernanceReportHistoryItem item)
    {
        var title = new FxTextBlock
        {
            Text = item.Title + " · " + item.Status,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        };
        title.SetForegroundKey(item.AccentKey);

        var detail = new FxTextBlock
        {
            Text = item.Detail,
            TextWrapping = TextWrapping.Wrap
        };
        detail.SetForegroundKey("Brush.TextSecondary");
        detail.SetFontSizeKey(FontKeys.Smaller);

        var path = new FxTextBlock
        {
            Text = string.IsNullOrWhiteSpace(item.ReportPath) ? "报告路径待生成" : item.ReportPath,
            TextWrapping = TextWrapping.Wrap
        };
        path.SetForegroundKey("Brush.Link");
        path.SetFontSizeKey(FontKeys.Smaller);

        var copyButton = new FxButton
        {
            Content = "复制路径",
            LeadingIconKey = FigmaIconKeys.CommonDownload24,
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // A null path copies an empty string rather than skipping the clipboard call.
        copyButton.Click += (_, _) => CopyTextToClipboard(item.ReportPath ?? string.Empty);

        // The button is disabled for entries without a path, because no file could be deleted for
        // them.
        var deleteButton = new FxButton
        {
            Content = "删除报告",
            LeadingIconKey = FigmaIconKeys.CommonDelete24,
            Variant = GalvaRiaButtonVariant.TextPrimary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = !string.IsNullOrWhiteSpace(item.ReportPath)
        };
        deleteButton.Click += (_, _) => DeleteGovernanceReport(item);

        var card = new FxBorder
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new FxStackPanel
            {
                Spacing = 3,
                Children =
                {
                    title,
                    detail,
                    path,
                    new FxWrapPanel
                    {
                        Children =
                        {
                            copyButton,
                            deleteButton
                        }
                    }
                }
            }
        };
        card.SetBackgroundKey("Brush.SurfacePrimary");
        card.SetBorderBrushKey(item.AccentKey);
        // Key-copy is attached only when there is a path to copy.
        if (!string.IsNullOrWhiteSpace(item.ReportPath))
        {
            EnableKeyCopy(card, item.ReportPath!);
        }

        return card;
    }

    /// <summary>
    /// Deletes the file if it exists, then removes every entry that has the same path (ignoring
    /// case) and the same title. The status message reports whether a file was actually removed or
    /// only the entry was.
    /// </summary>
    private void DeleteGovernanceReport(GovernanceReportHistoryItem item)
    {
        var deletedFile = TryDeleteReportFile(item.ReportPath);
        _governanceReportHistory.RemoveAll(history =>
            string.Equals(history.ReportPath, item.ReportPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(history.Title, item.Title, StringComparison.Ordinal));
        RefreshGovernanceReportHistory();
        SetGovernanceToolStatus(deletedFile ? "已删除报告：" + item.ReportPath : "已从报告中心移除记录。", "Brush.StatusInfo100");
    }

    private void ClearGovernanceReports(bool deleteFiles)
    {
        var deletedCount = 0;
        if (deleteFiles)
        {
            // Paths are made distinct ignoring case, so a file listed twice is deleted once, and
            // the count reflects the number of files removed, not the number of entries.
            foreach (var path in _governanceReportHistory
                .Select(item => item.ReportPath)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (TryDeleteReportFile(path))
                {
                    deletedCount++;
                }
            }
        }

        // The entries are cleared even when some file deletions fail.
        _governanceReportHistory.Clear();
        RefreshGovernanceReportHistory();
        SetGovernanceToolStatus(deleteFiles
                ? $"已清空报告中心，并删除 {deletedCount} 个报告文件。"
                : "已清空报告中心记录。",
            "Brush.StatusInfo100");
    }

    /// <summary>
    /// Returns false for a blank path, a missing file, or any exception thrown by File.Delete. It
    /// never throws, so callers can count successes directly.
    /// </summary>
    private static bool TryDeleteReportFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        try
        {
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private Control CreateGovernanceSampleList(IReadOnlyList<string> samples)
    {
        if (samples.Count == 0)
        {
            var empty = new FxTextBlock
            {
                Text = "未发现可展示的样本，或当前运行目录不在开发仓库内。",
                TextWrapping = TextWrapping.Wrap
            };
            empty.SetForegroundKey("Brush.TextSecondary");
            return empty;
        }

        var list = new FxStackPanel { Spacing = 4 };
        // Caps the list at eight samples, each of which can be copied individually.
        foreach (var sample in samples.Take(8))
        {
            var item = new FxTextBlock
            {
                Text = sample,
                TextWrapping = TextWrapping.Wrap
            };
            item.SetForegroundKey("Brush.TextSecondary");
            item.SetFontSizeKey(FontKeys.Smaller);
            EnableKeyCopy(item, sample);
            list.Children.Add(item);
        }

        return list;
    }

    /// <summary>
    /// Runs `dotnet run --project "&lt;toolbench csproj&gt;" -- &lt;arguments&gt;` with the
    /// repository root as the working directory. If the root or the project is missing, it returns
    /// a result with exit code 2, empty output and an explanatory error, and runs no process.
    /// </summary>
    private async Task<ToolbenchRunResult> RunToolbenchAsync(string label, string toolbenchArguments)
    {
        var root = TryFindRepositoryRoot();
        if (string.IsNullOrWhiteSpace(root))
        {
            SetGovernanceToolStatus("未找到工具台项目，需在开发仓库内打开组件库。", "Brush.StatusWarning100");
            return new ToolbenchRunResult(2, string.Empty, "未找到工具台项目，需在开发仓库内打开组件库。");
        }

        var project = Path.Combine(root, "tools", "GalvaRia.UI.Toolbench", "GalvaRia.UI.Toolbench.csproj");
        if (!File.Exists(project))
        {
            SetGovernanceToolStatus("未找到工具台项目，需在开发仓库内打开组件库。", "Brush.StatusWarning100");
            return new ToolbenchRunResult(2, string.Empty, "未找到工具台项目，需在开发仓库内打开组件库。");
        }

        // The running status is set before awaiting, so it stays visible while the process runs.
        SetGovernanceToolStatus(label + " 运行中...", "Brush.TextSecondary");
        var result = await RunProcessAsync(
            "dotnet",
            "run --project " + QuoteCommandArgument(project) + " -- " + toolbenchArguments,
            root);
        var statusText = result.ExitCode == 0 ? "通过" : "未通过";
        // Standard output is preferred, and standard error is used only when the output is blank.
        var detail = string.IsNullOrWhiteSpace(result.Output) ? result.Error : result.Output;
        var statusKey = result.ExitCode == 0 ? "Brush.StatusSuccess100" : "Brush.StatusError100";
        var summary = TakeTailLines(detail, 18);
        SetGovernanceToolStatus(label + " " + statusText + "\n" + summary, statusKey);
        AddGovernanceReportHistory(
            label,
            statusText,
            string.IsNullOrWhiteSpace(summary) ? "工具台没有返回详细输出。" : TakeTailLines(summary, 3),
            ResolveToolbenchReportPath(root, toolbenchArguments),
            statusKey);
        return result;
    }
}
