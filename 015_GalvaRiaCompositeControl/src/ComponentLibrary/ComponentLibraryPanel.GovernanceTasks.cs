/*
 * Builds the governance area of the component library panel: a client page access map, a jump and
 * report action bar, a task mode home, a free text scenario search and a set of client scenario
 * validation cards. Each builder returns a finished Avalonia control tree, mostly wrapped by
 * CreatePreviewCard. Most buttons do their work in click handlers that call SelectWorkspace with a
 * fixed index and then report through SetGovernanceToolStatus with a brush key. The scenario
 * search keeps its text box and result host in panel fields, so the results can be rebuilt each
 * time the text changes.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.CompositeControl;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private Control BuildClientPageAccessMap()
    {
        // The analyzer supplies the module rows; this method only counts them and renders them,
        // and it never sorts or filters them itself.
        var items = ComponentLibraryGovernanceAnalyzer.BuildClientPageAccessItems();
        // Risk is compared with the exact label "高" (high), and the row border, the row status
        // brush and this count all use the same test.
        var highRiskCount = items.Count(item => item.Risk == "高");
        // A module counts as connected when it has at least one Fx/GalvaRia use or one dynamic
        // binding, so a module with bindings but no Fx use still counts.
        var highUsageCount = items.Count(item => item.FxUsageCount > 0 || item.DynamicBindingCount > 0);
        var list = new FxStackPanel { Spacing = 8 };
        // The summary tags always describe the full item list, while at most ten rows are drawn
        // below; with 14 modules the last tag reads Top 10. The fallback text is passed for the
        // case where no modules were scanned.
        list.Children.Add(CreatePreviewTagWrap(
            new[]
            {
                $"模块 {items.Count}",
                $"已接入 {highUsageCount}",
                $"高风险 {highRiskCount}",
                $"展示 Top {Math.Min(items.Count, 10)}"
            },
            "未扫描到客户端页面模块"));
        list.Children.Add(CreateGovernanceSecondaryText("接入地图按客户端模块聚合 Fx/GalvaRia 使用、动态主题绑定和债务数量，帮助判断哪些真实页面已经能被组件库调参覆盖。"));
        // Only the first ten items in analyzer order get rows, so any ordering by importance has
        // to come from the analyzer.
        foreach (var item in items.Take(10))
        {
            list.Children.Add(CreateClientPageAccessMapRow(item));
        }
        return CreatePreviewCard("客户端页面接入地图", list);
    }

    /// <summary>
    /// Renders one module as a bordered card with its name and risk, four count tags, path,
    /// suggestion and a button that opens the matching acceptance workspace.
    /// </summary>
    private Control CreateClientPageAccessMapRow(ClientPageAccessItem item)
    {
        var detailStack = new FxStackPanel { Spacing = 5 };
        detailStack.Children.Add(new FxTextBlock
        {
            Text = $"{item.ModuleName} · {item.Risk}风险",
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        });
        // The empty fallback text works because the tag array here always has four entries.
        detailStack.Children.Add(CreatePreviewTagWrap(
            new[]
            {
                $"文件 {item.FileCount}",
                $"Fx/GalvaRia {item.FxUsageCount}",
                $"动态绑定 {item.DynamicBindingCount}",
                $"债务 {item.DebtCount}"
            },
            string.Empty));
        detailStack.Children.Add(CreateGovernanceSecondaryText(item.RelativePath));
        detailStack.Children.Add(CreateGovernanceSecondaryText(item.Suggestion));

        var actionButton = new FxButton
        {
            Content = "打开验收场景",
            LeadingIconKey = item.IconKey,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The handler captures the item, so later clicks use the workspace index and suggestion
        // from the moment the row was built.
        actionButton.Click += (_, _) =>
        {
            SelectWorkspace(item.WorkspaceIndex);
            // High risk rows report with the warning brush and all others with the info brush,
            // matching the border colour chosen below.
            SetGovernanceToolStatus($"已按“{item.ModuleName}”打开对应验收场景；请优先处理：{item.Suggestion}",
                item.Risk == "高" ? "Brush.StatusWarning100" : "Brush.StatusInfo100");
        };
        detailStack.Children.Add(actionButton);

        var border = new FxBorder
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = detailStack
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey(item.Risk == "高"
            ? "Brush.StatusWarning100"
            : "Brush.Border04");
        return border;
    }

    /// <summary>
    /// Turns a slash separated relative path into a module key: the first segment is skipped and
    /// the second names the project.
    /// </summary>
    private static string GetClientAccessModule(string relativePath)
    {
        // RemoveEmptyEntries drops leading, trailing and doubled slashes, so
        // "/Developments//GalvaRia.UI/X.cs" still yields three segments. Paths that use
        // backslashes are not split.
        var parts = relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Fewer than three segments means no project folder below the root, so the path itself is
        // used as the key; "Developments/Foo.cs" stays unchanged.
        if (parts.Length < 3)
        {
            return relativePath;
        }

        // These three projects hold many feature folders, so they are split one level deeper.
        // "Developments/GalvaRia.Widgets/Trade/Foo.cs" gives "GalvaRia.Widgets/Trade", while
        // "Developments/GalvaRia.Product/Foo.cs" (three segments) gives just "GalvaRia.Product".
        if (string.Equals(parts[1], "GalvaRia.Widgets", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(parts[1], "GalvaRia.CompositeControl", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(parts[1], "GalvaRia.Product", StringComparison.OrdinalIgnoreCase))
        {
            return parts.Length >= 4 ? $"{parts[1]}/{parts[2]}" : parts[1];
        }

        // Any other project is grouped as a whole, so "Developments/GalvaRia.UI/Controls/Foo.cs"
        // gives "GalvaRia.UI".
        return parts[1];
    }

    /// <summary>
    /// Shortens a module key for display. "GalvaRia.Widgets/Trade" becomes "Widgets Trade". If
    /// removing the prefix leaves only whitespace, the raw key is kept so the row never shows a
    /// blank name.
    /// </summary>
    private static string FormatClientAccessModuleName(string module)
    {
        // The prefix is removed case-insensitively wherever it appears, not only at the start, so
        // "galvaria.Product/GalvaRia.Trade" becomes "Product Trade".
        var text = module.Replace("GalvaRia.", string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace('/', ' ');
        return string.IsNullOrWhiteSpace(text) ? module : text;
    }

    /// <summary>
    /// Picks one next-step hint per module. The checks run in a fixed order, so the first match
    /// wins: fxUsage 0, dynamicBinding 0, debt 3 gets the dynamic binding hint rather than the
    /// migration hint.
    /// </summary>
    private static string BuildClientPageAccessSuggestion(int fxUsage, int dynamicBinding, int debt)
    {
        if (dynamicBinding == 0 && debt > 0)
        {
            return "优先接入动态主题绑定，否则组件库 token 调整不会稳定传到该页面。";
        }

        // Reached only when dynamic binding exists; for example fxUsage 0, dynamicBinding 2, debt
        // 1 gets the hint to migrate bare controls first.
        if (fxUsage == 0 && debt > 0)
        {
            return "优先把裸控件迁移到 Fx / GalvaRia 组件，再处理局部视觉债务。";
        }

        if (debt > 0)
        {
            return "已有组件库接入信号，下一步清理硬编码颜色、固定字号和原生 Window。";
        }

        // Zero debt always gives the reference sample hint, whatever the usage counts are.
        return "接入状态较好，可作为后续页面迁移的参考样板。";
    }

    /// <summary>
    /// Maps a module key to a workspace index by substring: "GalvaRia.Widgets/Trade" contains
    /// "Trade" and gives 8, while a key with none of the three words gives 7.
    /// </summary>
    private static int GuessClientPageAccessWorkspace(string module)
    {
        if (module.Contains("Trade", StringComparison.OrdinalIgnoreCase) ||
            module.Contains("Quote", StringComparison.OrdinalIgnoreCase) ||
            module.Contains("Chart", StringComparison.OrdinalIgnoreCase))
        {
            return 8;
        }

        return 7;
    }

    /// <summary>
    /// Trade and Quote are tested before WebView, so a key such as "TradeWebView" gets the trade
    /// grid icon.
    /// </summary>
    private static string GuessClientPageAccessIcon(string module)
    {
        if (module.Contains("Trade", StringComparison.OrdinalIgnoreCase) ||
            module.Contains("Quote", StringComparison.OrdinalIgnoreCase))
        {
            return FigmaIconKeys.CommonGridTrade24;
        }

        if (module.Contains("WebView", StringComparison.OrdinalIgnoreCase))
        {
            return FigmaIconKeys.CommonViewGrid24;
        }

        return FigmaIconKeys.CommonSearch24;
    }

    /// <summary>
    /// The debt scan and manifest are captured by the copy handler, so the copied report reflects
    /// the data passed in when this bar was built.
    /// </summary>
    private Control BuildGovernanceActionBar(UiDebtScanResult debt, TokenManifestSummary manifest)
    {
        var panel = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };

        // Each jump button is tied to a fixed workspace index that must match how the workspaces
        // are registered.
        panel.Children.Add(CreateGovernanceJumpButton("Playground", 7, FigmaIconKeys.CommonViewGrid24));
        panel.Children.Add(CreateGovernanceJumpButton("Token", 1, FigmaIconKeys.CommonGridTrade24));
        panel.Children.Add(CreateGovernanceJumpButton("图标", 6, FigmaIconKeys.CommonSearch24));
        panel.Children.Add(CreateGovernanceJumpButton("表单弹层", 8, FigmaIconKeys.CommonSetting24));

        var copyButton = new FxButton();
        copyButton.Content = "复制报告";
        copyButton.LeadingIconKey = FigmaIconKeys.CommonDownload24;
        copyButton.Size = GalvaRiaControlSize.Small;
        // The report text is rebuilt on every click and is not cached between clicks.
        copyButton.Click += (_, _) =>
        {
            var report = ComponentLibraryGovernanceAnalyzer.BuildGovernanceReport(debt, manifest);
            CopyTextToClipboard(report);
        };
        panel.Children.Add(copyButton);

        // Compact density gives the chrome 8 instead of 10.
        return CreateChrome(panel, IsCompactDensity ? 8 : 10);
    }

    /// <summary>
    /// Defines the five task cards as data, each holding a title, detail, button text, icon and an
    /// async action, and then lays them out in a wrap panel.
    /// </summary>
    private Control BuildGovernanceTaskModeHome(UiDebtScanResult debt, TokenManifestSummary manifest)
    {
        var tasks = new[]
        {
            new GovernanceTaskModeItem("改按钮",
                "进入基础组件，直接看按钮 Variant、状态、图标、禁用和 token 影响。",
                "打开按钮工作流",
                FigmaIconKeys.CommonViewGrid24,
                () =>
                {
                    // The synchronous actions return Task.CompletedTask so that every action has
                    // the same awaitable shape that CreateGovernanceTaskCard expects.
                    SelectWorkspace(7);
                    return Task.CompletedTask;
                }),
            new GovernanceTaskModeItem("改弹窗",
                "进入通用组件，比较 Dialog、Modal、Popover、Drawer 的真实业务片段。",
                "打开弹层工作流",
                FigmaIconKeys.CommonMenu24,
                () =>
                {
                    SelectWorkspace(8);
                    return Task.CompletedTask;
                }),
            new GovernanceTaskModeItem("验收主题",
                "按主题、状态、字号密度、长文本和空态跑一遍自动巡检。",
                "一键巡检",
                FigmaIconKeys.CommonRefresh24,
                async () => await RunAutoAcceptanceAsync()),
            new GovernanceTaskModeItem("导入 Figma",
                "选择或拖入 token JSON，先预检结构，再决定是否生成正式 token。",
                "定位导入区",
                FigmaIconKeys.CommonArrowUp12,
                () =>
                {
                    // The null-conditional call skips focusing when the Figma path box has not
                    // been created, but the status message is still set.
                    _governanceFigmaTokenPathBox?.Focus();
                    SetGovernanceToolStatus("已定位到 Figma Token 导入区。先预检，再生成。", "Brush.StatusInfo100");
                    return Task.CompletedTask;
                }),
            new GovernanceTaskModeItem("发布检查",
                $"当前债务 {ComponentLibraryGovernanceAnalyzer.CalculateDebtTotal(debt)}，manifest {manifest.ComponentCount} 个节点；发布前生成报告。",
                "运行发布检查",
                FigmaIconKeys.CommonChecked24,
                async () => await RunToolbenchAsync("发布检查", "ci-gate --max-new 0 --markdown artifacts/ui-audit/component-library-report.md"))
        };

        var panel = new FxWrapPanel();
        foreach (var task in tasks)
        {
            panel.Children.Add(CreateGovernanceTaskCard(task));
        }

        return CreatePreviewCard("任务模式首页", panel);
    }

    /// <summary>
    /// Wraps a task in a fixed-size card whose button runs the task's action and reports any
    /// failure.
    /// </summary>
    private Control CreateGovernanceTaskCard(GovernanceTaskModeItem task)
    {
        var actionButton = new FxButton
        {
            Content = task.ActionText,
            LeadingIconKey = task.IconKey,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        actionButton.Click += async (_, _) =>
        {
            // The button is disabled while the action is awaited, so a second click cannot start
            // the same action again before the first one finishes.
            actionButton.IsEnabled = false;
            try
            {
                // Exceptions are caught inside this async lambda, so they become an error status
                // with the task title and message instead of escaping the async event handler.
                await task.Action();
            }
            catch (Exception ex)
            {
                SetGovernanceToolStatus($"{task.Title} 执行失败：{ex.Message}", "Brush.StatusError100");
            }
            finally
            {
                // Re-enabling in finally restores the button after success and after failure
                // alike.
                actionButton.IsEnabled = true;
            }
        };

        var stack = new FxStackPanel { Spacing = 8 };
        stack.Children.Add(new FxTextBlock { Text = task.Title, FontWeight = FontWeight.SemiBold });
        stack.Children.Add(CreateGovernanceSecondaryText(task.Detail));
        stack.Children.Add(actionButton);

        var inner = new FxBorder
        {
            Width = IsCompactDensity ? 210 : 236,
            MinHeight = 132,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(8),
            Child = stack
        };
        inner.SetBackgroundKey("Brush.SurfaceTertiary");
        return inner;
    }

    private Control BuildGovernanceScenarioSearch()
    {
        // The box and results host are stored in fields before the handler is attached and before
        // the first refresh, because RefreshGovernanceScenarioSearchResults reads both fields.
        _governanceScenarioSearchBox = new FxTextBox
        {
            PlaceholderText = "搜索场景：风险确认 / 右侧设置 / 行情表格 / 成功提示",
            Width = IsCompactDensity ? 320 : 460
        };
        _governanceScenarioSearchBox.TextChanged += (_, _) => RefreshGovernanceScenarioSearchResults();
        _governanceScenarioSearchResultsHost = new FxStackPanel { Spacing = 6 };

        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreatePreviewSubsectionLabel("语义化组件 / 场景搜索"));
        panel.Children.Add(CreateGovernanceSecondaryText("按真实任务搜索组件，不要求记住 FxButton、Dialog 或 Drawer 的控件名。"));
        panel.Children.Add(_governanceScenarioSearchBox);
        panel.Children.Add(_governanceScenarioSearchResultsHost);

        // The first refresh runs with an empty query and fills the host with the first six
        // scenarios.
        RefreshGovernanceScenarioSearchResults();
        return CreatePreviewCard("场景搜索", panel);
    }

    private void RefreshGovernanceScenarioSearchResults()
    {
        // Until the search has been built there is nowhere to render results, so the call does
        // nothing.
        if (_governanceScenarioSearchResultsHost is null)
        {
            return;
        }

        // The text is trimmed, so a query of only spaces counts as empty and matches every
        // scenario.
        var query = _governanceScenarioSearchBox?.Text?.Trim() ?? string.Empty;
        // Matching is a case-insensitive substring test on the keyword list, title, detail and
        // target. For example, "token" matches the Token impact item through its keyword list.
        var matches = BuildScenarioSearchItems()
            .Where(item => string.IsNullOrWhiteSpace(query) ||
                           item.Query.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                           item.Title.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                           item.Detail.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                           item.Target.Contains(query, StringComparison.OrdinalIgnoreCase))
            .Take(6)
            .ToArray();

        // The old results are cleared first, so each keystroke replaces the list rather than
        // adding to it.
        _governanceScenarioSearchResultsHost.Children.Clear();
        if (matches.Length == 0)
        {
            _governanceScenarioSearchResultsHost.Children.Add(CreateGovernanceSecondaryText("没有命中场景。可以换成“确认、设置、反馈、表格、搜索、token、Figma”等业务词。"));
            return;
        }

        foreach (var match in matches)
        {
            _governanceScenarioSearchResultsHost.Children.Add(CreateScenarioSearchResultCard(match));
        }
    }

    /// <summary>
    /// Returns a new array on each call, so every refresh re-reads this fixed list. The order of
    /// the entries decides which ones survive the limit of six.
    /// </summary>
    private static ScenarioSearchItem[] BuildScenarioSearchItems()
    {
        return new[]
        {
            new ScenarioSearchItem("风险确认 强确认 删除 撤单 覆盖", "风险确认 / 破坏性动作", "需要打断流程并要求用户明确确认。", "GalvaRiaDialogWindow", 8, FigmaIconKeys.CommonWarning24),
            new ScenarioSearchItem("右侧设置 字段管理 筛选 批量配置 长表单", "保留上下文的设置面板", "适合字段管理、筛选、批量设置和长表单编辑。", "FxDrawer", 8, FigmaIconKeys.CommonMenu24),
            new ScenarioSearchItem("成功提示 复制成功 保存成功 后台完成 瞬时反馈", "轻量反馈", "任务完成但不需要用户决策时使用。", "GalvaRiaToast", 8, FigmaIconKeys.CommonBell24),
            new ScenarioSearchItem("行情表格 持仓 成交 多列 比较 数据密集", "数据密集列表", "需要扫描多列数据、排序、比较和批量浏览。", "FxDataGrid", 8, FigmaIconKeys.CommonGridTrade24),
            new ScenarioSearchItem("搜索合约 模糊搜索 输入建议 自动补全", "搜索与输入建议", "需要边输入边筛选，或在列表里快速定位对象。", "FxAutoCompleteBox", 7, FigmaIconKeys.CommonSearch24),
            new ScenarioSearchItem("主按钮 确认 提交 刷新 次操作", "主路径动作", "页面主操作、确认、提交、刷新等明确命令。", "FxButton", 7, FigmaIconKeys.CommonChecked24),
            new ScenarioSearchItem("token 主题 色板 影响 风险 热力图", "Token 影响分析", "先看影响范围和默认 / 当前值，再决定是否改 token。", "Token 影响热力图", 9, FigmaIconKeys.CommonGridTrade24),
            new ScenarioSearchItem("figma 导入 json 预检 冲突 覆盖 新增", "Figma 导入预检", "导入前先确认新增、覆盖、缺失和重复 key。", "Figma 导入预检", 9, FigmaIconKeys.CommonArrowUp12)
        };
    }

    /// <summary>
    /// Builds one search result: the title, the detail and a button labelled with the target that
    /// jumps to the scenario's workspace.
    /// </summary>
    private Control CreateScenarioSearchResultCard(ScenarioSearchItem item)
    {
        var actionButton = new FxButton
        {
            Content = item.Target,
            LeadingIconKey = item.IconKey,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        actionButton.Click += (_, _) =>
        {
            SelectWorkspace(item.WorkspaceIndex);
            SetGovernanceToolStatus($"已按“{item.Title}”定位到 {item.Target}。", "Brush.StatusInfo100");
        };

        var stack = new FxTextBlock
        {
            Text = item.Title,
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        };

        var content = new FxStackPanel { Spacing = 4 };
        content.Children.Add(stack);
        content.Children.Add(CreateGovernanceSecondaryText(item.Detail));
        content.Children.Add(actionButton);

        // The card has no fixed width, so it stretches to the results stack, unlike the
        // fixed-width task and validation cards.
        var inner = new FxBorder
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        inner.Child = content;
        inner.SetBackgroundKey("Brush.SurfaceSecondary");
        inner.SetBorderBrushKey("Brush.Border04");

        return inner;
    }

    /// <summary>
    /// Reuses the scenario record for six fixed validation cards; only the title, detail, target,
    /// workspace index and icon are read when the cards are drawn.
    /// </summary>
    private Control BuildClientScenarioValidationPanel()
    {
        var cards = new[]
        {
            new ScenarioSearchItem("下单按钮 主操作 危险操作 加载 禁用", "下单区按钮组", "验证主按钮、撤单/删除、加载中、禁用态是否跟随组件库 token 变化。", "FxButton", 7, FigmaIconKeys.CommonChecked24),
            new ScenarioSearchItem("持仓 委托 成交 表格 多列", "持仓 / 委托表格", "验证表格文本、分割线、选中态、禁用态和涨跌语义是否仍可读。", "FxDataGrid", 8, FigmaIconKeys.CommonGridTrade24),
            new ScenarioSearchItem("合约搜索 输入 搜索框 自动补全", "合约搜索框", "验证输入框、下拉层、焦点态和空态是否跟随当前主题。", "FxAutoCompleteBox", 7, FigmaIconKeys.CommonSearch24),
            new ScenarioSearchItem("右键菜单 菜单 弹层", "右键菜单 / 更多操作", "验证菜单背景、悬停、禁用项、二级菜单和图标颜色。", "FxContextMenu", 8, FigmaIconKeys.CommonMenu24),
            new ScenarioSearchItem("撤单确认 风险 弹窗", "撤单确认弹窗", "验证 Dialog 背景、标题、风险提示、按钮优先级和长文本。", "GalvaRiaDialogWindow", 8, FigmaIconKeys.CommonWarning24),
            new ScenarioSearchItem("Toast 成功 错误 警告", "Toast / 风险提示", "验证瞬时反馈、错误态和警告态是否在客户端主题下保持辨识度。", "GalvaRiaToast", 8, FigmaIconKeys.CommonBell24)
        };

        var panel = new FxWrapPanel();
        foreach (var item in cards)
        {
            panel.Children.Add(CreateClientScenarioValidationCard(item));
        }

        return CreatePreviewCard("客户端真实场景验证", panel);
    }

    /// <summary>
    /// Like a search result card, but with a fixed width, a secondary button and a status message
    /// that asks the user to watch the live client page at the same time.
    /// </summary>
    private Control CreateClientScenarioValidationCard(ScenarioSearchItem scenario)
    {
        var actionButton = new FxButton
        {
            Content = scenario.Target,
            LeadingIconKey = scenario.IconKey,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        actionButton.Click += (_, _) =>
        {
            SelectWorkspace(scenario.WorkspaceIndex);
            SetGovernanceToolStatus($"已打开“{scenario.Title}”对应的组件库场景；请同时观察客户端真实页面是否联动。",
                "Brush.StatusInfo100");
        };

        var stack = new FxStackPanel { Spacing = 6 };
        stack.Children.Add(new FxTextBlock
        {
            Text = scenario.Title,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(CreateGovernanceSecondaryText(scenario.Detail));
        stack.Children.Add(actionButton);

        // The width switches between 250 and 286 with density, and the minimum height keeps cards
        // of one wrap row at a similar height when the detail text is short.
        var border = new FxBorder
        {
            Width = IsCompactDensity ? 250 : 286,
            MinHeight = 142,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = stack
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }
}
