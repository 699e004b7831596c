/*
 * Builds the governance and acceptance cards of the component library panel: a client page-slice
 * workbench, a designer toolbench, a UI debt scanner view, a fixed regression matrix, a token
 * manifest and reconciliation card, and a token impact heatmap. Each builder stacks tags,
 * secondary text and rows, then wraps the stack in a preview card. The toolbench creates the
 * status text block, token path box and apply checkbox and stores them in fields. Slice opening
 * and the reconciliation panel read those fields later, so the path box stays null, and
 * reconciliation shows only its hint text, until the toolbench has been built.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.CompositeControl.ComponentLibrary;
using GalvaRia.Http;
using GalvaRia.Interface;
using GalvaRia.Logging;
using GalvaRia.Util;
using System.Collections.Generic;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel
    {
        private Control BuildClientPageSliceWorkbench()
        {
            // The summary sums the three change counts and adds one if there is a release note;
            // for example 2 token, 1 logic, 0 visual plus a note gives a total of 4.
            var (tokenChangeCount, logicChangeCount, visualChangeCount, hasReleaseNote) = GetCurrentChangeCounts();
            var totalChangeCount = tokenChangeCount + logicChangeCount + visualChangeCount + (hasReleaseNote ? 1 : 0);
            var panel = new FxStackPanel { Spacing = 10 };
            panel.Children.Add(CreatePreviewTagWrap(
                [GetCurrentThemeReleaseStateText(), $"变更 {totalChangeCount}", $"预览 {_pendingColorOverrides.Count}", "主题 " + GetThemeDisplayName(GalvaRia.UI.ThemeManager.Current.CurrentThemeId, GalvaRia.UI.ThemeManager.Current.CurrentThemeId)],
                string.Empty));
            panel.Children.Add(CreateGovernanceSecondaryText("按客户端真实页面切片验收，而不是只看控件孤岛。每张卡都会定位到组件库里的对应场景，并提示要在客户端同步观察的证据。"));

            // A wrap panel lets the fixed-width slice cards flow onto as many rows as the
            // available width needs.
            var grid = new FxWrapPanel();
            foreach (var slice in BuildClientPageSliceItems())
            {
                grid.Children.Add(CreateClientPageSliceCard(slice));
            }

            panel.Children.Add(grid);
            return CreatePreviewCard("客户端页面切片验收台", panel);
        }

        /// <summary>
        /// Returns a fresh static catalog of six slices. Each constructor call gives, in order, the
        /// title, client page, check detail, evidence, token focus, workspace index and icon key
        /// that the card and OpenClientPageSlice read.
        /// </summary>
        private static ClientPageSliceItem[] BuildClientPageSliceItems()
        {
            return
            [
                new(
                    "下单票据",
                    "交易 / 下单区",
                    "检查合约输入、价格手数、买入卖出按钮、禁用和加载态。",
                    "按钮主次关系清楚，输入框焦点态可见，风险按钮不被主题削弱。",
                    "color.surface.button.brand",
                    8,
                    GalvaRia.UI.FigmaIconKeys.CommonChecked24),
                new(
                    "行情与持仓表格",
                    "行情 / 持仓 / 委托",
                    "检查表头、分割线、选中态、涨跌色、长合约名和密集行高。",
                    "多列扫读不费力，涨跌语义不和状态色冲突。",
                    "color.text.primary",
                    8,
                    GalvaRia.UI.FigmaIconKeys.CommonGridTrade24),
                new(
                    "合约搜索",
                    "交易 / 合约选择",
                    "检查搜索框、自动补全层、空态、hover 和键盘焦点。",
                    "输入内容、占位符、候选项和空态在深浅主题下都可读。",
                    "color.surface.primary",
                    7,
                    GalvaRia.UI.FigmaIconKeys.CommonSearch24),
                new(
                    "撤单确认",
                    "委托 / 风险确认",
                    "检查标题、风险说明、金额字段、取消与确认按钮权重。",
                    "破坏性动作有足够打断感，长文案不挤压按钮。",
                    "color.status.warning.100",
                    8,
                    GalvaRia.UI.FigmaIconKeys.CommonWarning24),
                new(
                    "右键操作菜单",
                    "行情 / 委托操作",
                    "检查菜单背景、悬停、选中、分割线、禁用项和二级入口。",
                    "菜单层级清晰，hover 与 selected 不混淆。",
                    "color.surface.secondary",
                    8,
                    GalvaRia.UI.FigmaIconKeys.CommonMenu24),
                new(
                    "Toast 风险反馈",
                    "全局反馈",
                    "检查成功、警告、错误提示在页面上方叠加时的辨识度。",
                    "反馈足够醒目但不压过交易主路径。",
                    "color.status.error.100",
                    8,
                    GalvaRia.UI.FigmaIconKeys.CommonBell24)
            ];
        }

        /// <summary>
        /// Builds one slice card with a title, tags for the client page and focused token, the
        /// detail and evidence text, and a button that opens the slice.
        /// </summary>
        private Control CreateClientPageSliceCard(ClientPageSliceItem slice)
        {
            var openButton = new FxButton
            {
                Content = "打开切片预览",
                LeadingIconKey = slice.IconKey,
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Small,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            // The lambda captures this card's slice, so each button opens its own slice no matter
            // how many cards are built.
            openButton.Click += (_, _) => OpenClientPageSlice(slice);

            // Compact density narrows cards from 318 to 274. The minimum height of 196 keeps cards
            // with short text level with their neighbours, and the right and bottom margins of 8
            // space the cards inside the wrap panel.
            var border = new FxBorder
            {
                Width = IsCompactDensity ? 274 : 318,
                MinHeight = 196,
                Margin = new Thickness(0, 0, 8, 8),
                Padding = new Thickness(10),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6)
            };

            var stack = new FxStackPanel
            {
                Spacing = 6
            };
            stack.Children.Add(new FxTextBlock { Text = slice.Title, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(CreatePreviewTagWrap([slice.ClientPage, slice.TokenFocus], string.Empty));
            stack.Children.Add(CreateGovernanceSecondaryText(slice.Detail));
            stack.Children.Add(CreateGovernanceSecondaryText("验收证据：" + slice.Evidence));
            stack.Children.Add(openButton);
            border.Child = stack;
            // Background and border are set through resource keys rather than brush instances.
            BorderExtension.SetBackgroundKey(border, "Brush.SurfaceSecondary");
            BorderExtension.SetBorderBrushKey(border, "Brush.Border04");
            return border;
        }

        /// <summary>
        /// Writes the selected token name and description before switching workspace, so the chosen
        /// slice's token and title are already in place when the workspace index changes. The
        /// status message then asks the user to check the matching client page.
        /// </summary>
        private void OpenClientPageSlice(ClientPageSliceItem slice)
        {
            _selectedPreviewTokenName = slice.TokenFocus;
            _selectedPreviewTokenDescription = slice.Title;
            SelectWorkspace(slice.WorkspaceIndex);
            SetGovernanceToolStatus(
                $"已打开“{slice.Title}”切片预览；请同时观察客户端 {slice.ClientPage} 是否实时联动。",
                "Brush.StatusInfo100");
        }

        /// <summary>
        /// Builds the toolbench UI. Every call creates new status, path box and checkbox instances
        /// and overwrites the fields, so later status updates and path reads go to the most
        /// recently built toolbench.
        /// </summary>
        private Control BuildDesignerToolbenchPanel()
        {
            // The checklist is ensured first, presumably because the acceptance wizard added
            // further down reads it.
            EnsureGovernanceChecklist();
            _governanceToolStatus = new FxTextBlock
            {
                Text = "就绪。选择一个动作后，组件库会在后台执行工具台并回显结果。",
                TextWrapping = TextWrapping.Wrap
            };
            TextBlockExtension.SetForegroundKey(_governanceToolStatus, "Brush.TextSecondary");

            // The path box gets wider when density is not compact, 420 instead of 320.
            _governanceFigmaTokenPathBox = new FxTextBox
            {
                PlaceholderText = "选择或粘贴 Figma token JSON 文件",
                Width = IsCompactDensity ? 320 : 420
            };
            _governanceApplyFigmaTokensCheckBox = new FxCheckBox
            {
                Content = "写入正式 token 输出"
            };

            // Each run button carries a command-line argument string. The baseline capture and the
            // regression run differ only in --update-baseline. Both use a 0.001 threshold and
            // write the same markdown report path, so the last run overwrites that report.
            var actions = new FxWrapPanel();
            // The debt scan runs ci-gate with --max-new 0, which allows no new findings, and
            // writes its own markdown report.
            actions.Children.Add(CreateToolbenchRunButton("扫描 UI 债务", "ci-gate --max-new 0 --markdown artifacts/ui-audit/component-library-report.md", GalvaRia.UI.FigmaIconKeys.CommonSearch24));
            actions.Children.Add(CreateToolbenchRunButton("捕获并更新视觉基线", "visual-full --update-baseline --threshold 0.001 --markdown artifacts/ui-visual/component-library-report.md", GalvaRia.UI.FigmaIconKeys.CommonDownload24));
            actions.Children.Add(CreateToolbenchRunButton("运行视觉回归", "visual-full --threshold 0.001 --markdown artifacts/ui-visual/component-library-report.md", GalvaRia.UI.FigmaIconKeys.CommonRefresh24));
            actions.Children.Add(CreateDetachedGalleryButton());

            // The token path box sits in one horizontal row with its pick, preflight and generate
            // buttons.
            var figmaRow = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    _governanceFigmaTokenPathBox,
                    CreatePickFigmaTokenButton(),
                    CreateFigmaTokenPreflightButton(),
                    CreateFigmaTokenGenerateButton()
                }
            };

            // Sections stack top to bottom: direct actions, token import row, apply checkbox, drop
            // zone, preflight panel, acceptance wizard, latest status text and report center.
            var panel = new FxStackPanel
            {
                Spacing = 10
            };
            panel.Children.Add(CreatePreviewSubsectionLabel("设计 / 交互可直接执行"));
            panel.Children.Add(CreatePreviewTagWrap(["UI 债务", "视觉基线", "视觉回归", "Figma Token", "Gallery 预览"], string.Empty));
            panel.Children.Add(actions);
            panel.Children.Add(CreatePreviewSubsectionLabel("Figma Token"));
            panel.Children.Add(figmaRow);
            panel.Children.Add(_governanceApplyFigmaTokensCheckBox);
            panel.Children.Add(CreateFigmaTokenDropZone());
            panel.Children.Add(CreateFigmaPreflightPanel());
            panel.Children.Add(CreateGovernanceAcceptanceWizard());
            panel.Children.Add(CreatePreviewSubsectionLabel("最近结果"));
            panel.Children.Add(_governanceToolStatus);
            panel.Children.Add(CreateGovernanceReportCenter());
            return CreatePreviewCard("设计师工具台", panel);
        }

        /// <summary>
        /// Shows a UI debt scan result: total tags, a per-category breakdown, up to 12 priority
        /// findings and sample entries.
        /// </summary>
        private Control BuildGovernanceDebtScanner(UiDebtScanResult debt)
        {
            var panel = new FxStackPanel { Spacing = 8 };
            // These tags show the scan's raw totals; the breakdown below pairs the same totals
            // with per-kind finding counts.
            panel.Children.Add(CreatePreviewTagWrap(
                [
                    $"文件 {debt.ScannedFiles}",
                    $"裸控件 {debt.BareAvaloniaControls}",
                    $"硬编码颜色 {debt.HardcodedColors}",
                    $"SolidColorBrush {debt.SolidColorBrushCreations}",
                    $"固定字号 {debt.FixedFontSizes}",
                    $"Legacy Brush {debt.LegacyBrushKeys}",
                    $"Window {debt.NativeWindows}"
                ],
                string.Empty));
            panel.Children.Add(CreateGovernanceSecondaryText("这里的债务是可迁移线索，不等于运行错误；优先修复会阻断组件库 token 在客户端实时生效的颜色、旧 Brush 和画刷创建。"));
            panel.Children.Add(CreatePreviewSubsectionLabel("分类拆解"));

            // One row per category, in the fixed order BuildDebtBreakdownItems defines.
            foreach (var item in BuildDebtBreakdownItems(debt))
            {
                panel.Children.Add(CreateDebtBreakdownRow(item));
            }

            panel.Children.Add(CreatePreviewSubsectionLabel("优先修复 Top 12"));
            // Findings are taken in the order the scan returns them, with no sorting here, so
            // "Top" relies on that order.
            foreach (var item in debt.Findings.Take(12))
            {
                panel.Children.Add(CreateDebtPriorityRow(item));
            }

            panel.Children.Add(CreatePreviewSubsectionLabel("样本"));
            panel.Children.Add(CreateGovernanceSampleList(debt.Samples));
            return CreatePreviewCard("业务迁移扫描器", panel);
        }

        /// <summary>
        /// Maps the scan into six categories. Each category takes its count from the scan totals, a
        /// file figure from the finding kinds, an explanation and an accent key. The two
        /// direct-brush and hardcoded-colour categories use the error accent; the others use
        /// warning.
        /// </summary>
        private static IReadOnlyList<UiDebtBreakdownItem> BuildDebtBreakdownItems(UiDebtScanResult debt)
        {
            return
            [
                new("Legacy BrushKeys", debt.LegacyBrushKeys, CountDebtFiles(debt, "legacy-brush"), "旧 F/T/C/L 颜色键仍在业务里流通，设计 token 很难精准覆盖客户端真实页面。", "Brush.StatusWarning100"),
                new("SolidColorBrush / Color.Parse", debt.SolidColorBrushCreations, CountDebtFiles(debt, "solid-brush"), "代码直接创建画刷后通常不会自动响应主题和 token 变化，是客户端联动的第一优先级。", "Brush.StatusError100"),
                new("硬编码色值", debt.HardcodedColors, CountDebtFiles(debt, "hardcoded-color"), "色值散落在代码里，设计师在组件库里调 token 时无法集中治理。", "Brush.StatusError100"),
                new("固定字号", debt.FixedFontSizes, CountDebtFiles(debt, "fixed-font-size"), "固定 FontSize 会让密度、无障碍字号和主题排版策略难以统一。", "Brush.StatusWarning100"),
                new("裸 Avalonia 控件", debt.BareAvaloniaControls, CountDebtFiles(debt, "bare-control"), "裸 Button / TextBox / ComboBox 绕过 Fx / GalvaRia 组件能力，状态和 token 覆盖不完整。", "Brush.StatusWarning100"),
                new("原生 Window", debt.NativeWindows, CountDebtFiles(debt, "native-window"), "业务弹窗直接继承 Window 时，标题栏、主题、阴影、密度和交互规范容易不一致。", "Brush.StatusWarning100")
            ];
        }

        /// <summary>
        /// Counts the findings whose kind matches, ignoring case. It counts finding entries of that
        /// kind, so three "legacy-brush" findings give 3, and an unknown kind gives 0.
        /// </summary>
        private static int CountDebtFiles(UiDebtScanResult debt, string kind)
        {
            return debt.Findings.Count(item => string.Equals(item.Kind, kind, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Renders one breakdown category. The border colour comes from the category's accent key,
        /// so severity shows as the outline colour.
        /// </summary>
        private Control CreateDebtBreakdownRow(UiDebtBreakdownItem item)
        {
            var border = new FxBorder
            {
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            var stack = new FxStackPanel { Spacing = 4 };
            // The header reads as title, entry count and file figure, for example "固定字号 · 40 条 / 7
            // 个文件".
            stack.Children.Add(new FxTextBlock
            {
                Text = $"{item.Title} · {item.Count} 条 / {item.FileCount} 个文件",
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(CreateGovernanceSecondaryText(item.Detail));
            border.Child = stack;
            BorderExtension.SetBackgroundKey(border, "Brush.SurfaceSecondary");
            BorderExtension.SetBorderBrushKey(border, item.AccentKey);
            return border;
        }

        /// <summary>
        /// Renders one finding with its label, count and relative path. It also shows tags for its
        /// kind and priority score, plus its suggestion text, and the border uses the finding's own
        /// accent key.
        /// </summary>
        private Control CreateDebtPriorityRow(UiDebtFinding item)
        {
            var border = new FxBorder
            {
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };

            var stack = new FxStackPanel
            {
                Spacing = 4
            };
            stack.Children.Add(new FxTextBlock
            {
                Text = $"{item.Label} x{item.Count} · {item.RelativePath}",
                FontWeight = FontWeight.Medium,
                TextWrapping = TextWrapping.Wrap
            });
            stack.Children.Add(CreatePreviewTagWrap([item.Kind, $"优先级 {item.PriorityScore}"], string.Empty));
            stack.Children.Add(CreateGovernanceSecondaryText(item.Suggestion));
            border.Child = stack;
            BorderExtension.SetBackgroundKey(border, "Brush.SurfaceSecondary");
            BorderExtension.SetBorderBrushKey(border, item.AccentKey);
            return border;
        }

        /// <summary>
        /// A static checklist with no data behind it. It lists themes, interaction states, two
        /// scale factors and long-text and empty edge cases to verify before exporting token
        /// changes.
        /// </summary>
        private Control BuildGovernanceRegressionMatrix()
        {
            var panel = new FxStackPanel
            {
                Spacing = 8
            };
            panel.Children.Add(CreatePreviewTagWrap([
                "经典黑", "简洁白", "晴空蓝", "赤焰黑", "清爽青", "深邃蓝", "活力绿", "石墨灰",
                "Default", "Hover", "Pressed", "Focus", "Disabled", "Selected", "Error",
                "1.0x", "1.25x", "长文本", "空态"], string.Empty));
            panel.Children.Add(new FxTextBlock
            {
                Text = "这个矩阵已与右侧证据面板和组件预览页对齐；任何 token 变更都应按此清单验收后再导出。",
                TextWrapping = TextWrapping.Wrap
            });
            return CreatePreviewCard("视觉回归与验收矩阵", panel);
        }

        /// <summary>
        /// Shows manifest figures, or "未找到 manifest" when the manifest was not found, while the
        /// counts are still shown as given. It then adds the reconciliation panel for the selected
        /// token file.
        /// </summary>
        private Control BuildGovernanceTokenAndFigmaPanel(TokenManifestSummary manifest)
        {
            var panel = new FxStackPanel { Spacing = 8 };
            panel.Children.Add(CreatePreviewTagWrap(
                [
                    manifest.Found ? "已读取 manifest" : "未找到 manifest",
                    $"组件 {manifest.ComponentCount}",
                    $"叶子 {manifest.LeafComponentCount}",
                    $"最长回退链 {manifest.MaxFallbackDepth}"
                ],
                string.Empty));
            panel.Children.Add(new FxTextBlock { Text = manifest.Detail, TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(CreatePreviewSubsectionLabel("Figma 双向对账"));
            panel.Children.Add(BuildFigmaReconciliationPanel());
            return CreatePreviewCard("Token 闭环 / Figma 同步", panel);
        }

        private Control BuildFigmaReconciliationPanel()
        {
            // The null-conditional chain covers a path box the toolbench has not yet created. The
            // trimmed empty path then takes the hint branch instead of analyzing anything.
            var selectedPath = _governanceFigmaTokenPathBox?.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return CreateGovernanceSecondaryText("选择 Figma token JSON 后，这里会对账：Figma 独有、客户端独有、重复 key、缺失 value 和覆盖关系。");
            }

            // The file is analyzed again each time this panel is built. Nothing is cached here, so
            // edits to the file show up on the next rebuild.
            var preflight = AnalyzeFigmaTokenFile(selectedPath);
            var panel = new FxStackPanel { Spacing = 6 };
            // Tags contrast tokens only in the file, tokens only in the client, overlapping
            // tokens, duplicate keys and entries missing a value. They are headed by whether the
            // analysis judged the file valid.
            panel.Children.Add(CreatePreviewTagWrap(
                [
                    preflight.IsValid ? "可同步" : "需处理",
                    $"Figma 独有 {preflight.NewTokenCount}",
                    $"客户端独有 {preflight.PotentialRemoveCount}",
                    $"覆盖 {preflight.ExistingTokenCount}",
                    $"重复 {preflight.DuplicateKeyCount}",
                    $"缺 value {preflight.MissingValueCount}"
                ],
                string.Empty));
            panel.Children.Add(CreateGovernanceSecondaryText(preflight.Detail));
            // At most eight conflict samples are listed, each as a dash-prefixed line, so long
            // conflict lists stay short.
            foreach (var conflict in preflight.ConflictSamples.Take(8))
            {
                panel.Children.Add(CreateGovernanceSecondaryText("- " + conflict));
            }

            return panel;
        }

        /// <summary>
        /// Builds the token impact heatmap card with risk totals and up to 12 rows.
        /// </summary>
        private Control BuildGovernanceTokenImpactHeatmap()
        {
            var heatmap = BuildTokenHeatmapItems();
            // Risk is matched against the literal labels "高" and "中". An item with any other label
            // is counted in neither total but can still appear as a row.
            var highRiskCount = heatmap.Count(item => item.Risk == "高");
            var mediumRiskCount = heatmap.Count(item => item.Risk == "中");
            var panel = new FxStackPanel { Spacing = 8 };
            // The Top label uses the smaller of the item count and 12, so 5 items show "Top 5" and
            // 20 items show "Top 12".
            panel.Children.Add(CreatePreviewTagWrap(
                [
                    $"高风险 {highRiskCount}",
                    $"中风险 {mediumRiskCount}",
                    $"展示 Top {Math.Min(heatmap.Count, 12)}"
                ],
                "暂无影响数据"));
            // Rows follow the order BuildTokenHeatmapItems returns, capped at the same count as the
            // label.
            foreach (var item in heatmap.Take(12))
            {
                panel.Children.Add(CreateGovernanceHeatmapRow(item));
            }

            return CreatePreviewCard("Token 影响热力图", panel);
        }
    }
}
