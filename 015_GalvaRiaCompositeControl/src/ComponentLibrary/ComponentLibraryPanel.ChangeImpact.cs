/*
 * Builds the design-change impact simulator card, the token heatmap rows and the component
 * decision guide for the component library preview. The simulator picks a token through
 * ResolveSimulationToken, which scores and ranks bound reference tokens in BuildTokenHeatmapItems.
 * For that token it builds a preview snapshot, diagnostics, client impacts and page-access items,
 * then turns them into a tag strip, one recommendation sentence and five simulation rows. Buttons
 * on the simulator and on each heatmap row write the shared _selectedPreviewTokenName and
 * _selectedPreviewTokenDescription fields and call RefreshPreviewRail, so the next build resolves
 * the same token. The decision guide places a wizard above a wrap panel of seven guide cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using BorderExtension = GalvaRia.UI.BorderExtension;
using TextBlockExtension = GalvaRia.UI.TextBlockExtension;

namespace GalvaRia.CompositeControl.ComponentLibrary;

/// <summary>
/// 组件库预览区内部控件。
/// </summary>
internal sealed partial class ComponentLibraryPanel : Border
{
        /// <summary>
        /// Both branches return a card with the same title, so callers always get a card even when
        /// there is nothing to simulate. In that empty case the card holds only a hint text.
        /// </summary>
        private Control BuildDesignChangeImpactSimulator()
        {
            // Returns the previously focused token when it still appears among the heatmap items,
            // otherwise the top-ranked item. It is null only when the heatmap is empty.
            var selectedItem = ResolveSimulationToken();
            var stack = new FxStackPanel { Spacing = 8 };
            if (selectedItem is null)
            {
                stack.Children.Add(CreateGovernanceSecondaryText("暂无可模拟 token。请先确认 manifest 是否可用。"));
                return CreatePreviewCard("设计变更影响模拟器", stack);
            }

            // The snapshot is computed once and passed to the diagnostics, the recommendation and
            // the simulation rows, so every part of the card reports the same counts.
            var snapshot = BuildTokenPreviewSnapshot(selectedItem.TokenName, selectedItem.Description);
            var diagnostics = BuildTokenDiagnostics(snapshot);
            var clientImpacts = BuildClientImpactItems(snapshot.TokenName);
            var accessItems = ComponentLibraryGovernanceAnalyzer.BuildClientPageAccessItems();
            var simulation = BuildChangeImpactSimulationItems(selectedItem, snapshot, diagnostics, clientImpacts, accessItems);

            // Example: a 中 token with 7 affected tokens, 3 direct bindings and 2 client scenes
            // shows its name, then 中风险, 影响 7, 直接绑定 3 and 客户端场景 2.
            stack.Children.Add(CreatePreviewTagWrap(
                new[]
                {
                    selectedItem.TokenName,
                    selectedItem.Risk + "风险",
                    $"影响 {snapshot.AffectedTokens.Count}",
                    $"直接绑定 {snapshot.DirectBindings.Count}",
                    $"客户端场景 {clientImpacts.Count}"
                },
                string.Empty));
            stack.Children.Add(CreateGovernanceSecondaryText(BuildChangeImpactRecommendation(
                selectedItem,
                snapshot,
                diagnostics,
                clientImpacts,
                accessItems)));

            var actions = new FxWrapPanel();
            var applyButton = new FxButton
            {
                Content = "聚焦证据面板",
                LeadingIconKey = FigmaIconKeys.CommonSearch24,
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small
            };
            // The handler captures selectedItem from this build. Writing both shared fields before
            // RefreshPreviewRail makes the next ResolveSimulationToken call prefer this token.
            applyButton.Click += (_, _) =>
            {
                _selectedPreviewTokenName = selectedItem.TokenName;
                _selectedPreviewTokenDescription = selectedItem.Description;
                RefreshPreviewRail();
                SetGovernanceToolStatus("已模拟 " + selectedItem.TokenName + " 的影响，右侧证据面板同步聚焦。", "Brush.StatusInfo100");
            };
            var realSceneButton = new FxButton
            {
                Content = "打开真实场景",
                LeadingIconKey = FigmaIconKeys.CommonViewGrid24,
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small
            };
            realSceneButton.Click += (_, _) =>
            {
                // Only the first client impact decides the target workspace.
                var first = clientImpacts.FirstOrDefault();
                // When there are no client impacts, or the first one is null, the fixed workspace
                // index 8 is used.
                var targetIndex = first?.WorkspaceIndex ?? 8;
                SelectWorkspace(targetIndex);
                SetGovernanceToolStatus("已打开 " + selectedItem.TokenName + " 相关真实场景，请观察客户端是否实时联动。", "Brush.StatusInfo100");
            };
            actions.Children.Add(applyButton);
            actions.Children.Add(realSceneButton);
            stack.Children.Add(actions);

            // Rows are added in the fixed order produced by BuildChangeImpactSimulationItems.
            foreach (var item in simulation)
            {
                stack.Children.Add(CreateChangeImpactSimulationRow(item));
            }

            return CreatePreviewCard("设计变更影响模拟器", stack);
        }

        /// <summary>
        /// Rebuilds the whole heatmap on every call, which computes a snapshot for up to 160
        /// tokens. The name match ignores case. A stored name that no longer matches any item falls
        /// through to the top-ranked item.
        /// </summary>
        private GovernanceHeatmapItem? ResolveSimulationToken()
        {
            var items = BuildTokenHeatmapItems();
            if (!string.IsNullOrWhiteSpace(_selectedPreviewTokenName))
            {
                var selected = items.FirstOrDefault(item => string.Equals(item.TokenName, _selectedPreviewTokenName, StringComparison.OrdinalIgnoreCase));
                if (selected is not null)
                {
                    return selected;
                }
            }

            return items.FirstOrDefault();
        }

        /// <summary>
        /// Always returns exactly five rows. Only the first row takes its risk and accent from the
        /// heatmap item. Each of the other four gets 高/中/低 and its brush key from a single count or
        /// flag.
        /// </summary>
        private IReadOnlyList<ChangeImpactSimulationItem> BuildChangeImpactSimulationItems(GovernanceHeatmapItem item, TokenPreviewSnapshot snapshot, IReadOnlyList<TokenDiagnosticItem> diagnostics, IReadOnlyList<ClientImpactItem> clientImpacts, IReadOnlyList<ClientPageAccessItem> accessItems)
        {
            // Counts modules whose risk is exactly 高. Any count above zero marks the access row as
            // 高.
            var highRiskClients = accessItems.Count(module => module.Risk == "高");
            var hasRiskDiagnostic = diagnostics.Any(IsRiskDiagnostic);
            var financialSemantic = IsFinancialSemanticToken(snapshot.TokenName);

            // The client-page row lists at most three scenes and the diagnostics row at most two
            // titles, each joined with a full-width semicolon. The client-page row never goes
            // above 中, however many scenes match.
            return new[]
            {
                new ChangeImpactSimulationItem(
                    "组件影响",
                    $"将影响 {snapshot.AffectedTokens.Count} 个下游 token，{snapshot.DirectBindings.Count} 个直接 BrushKey，{snapshot.DerivedBindings.Count} 个派生绑定。",
                    item.Risk,
                    item.AccentKey),
                new ChangeImpactSimulationItem(
                    "客户端页面",
                    clientImpacts.Count == 0
                        ? "未匹配到明确页面切片，建议先通过状态矩阵和交易场景复核。"
                        : string.Join("；", clientImpacts.Take(3).Select(impact => impact.Scene)),
                    clientImpacts.Count > 0 ? "中" : "低",
                    clientImpacts.Count > 0 ? "Brush.StatusWarning100" : "Brush.StatusSuccess100"),
                new ChangeImpactSimulationItem(
                    "接入风险",
                    $"当前接入地图中高风险模块 {highRiskClients} 个；如果目标页面未接动态绑定，组件库预览可能无法在客户端稳定复现。",
                    highRiskClients > 0 ? "高" : "低",
                    highRiskClients > 0 ? "Brush.StatusWarning100" : "Brush.StatusSuccess100"),
                new ChangeImpactSimulationItem(
                    "质量诊断",
                    hasRiskDiagnostic
                        ? string.Join("；", diagnostics.Where(IsRiskDiagnostic).Take(2).Select(diagnostic => diagnostic.Title))
                        : "当前 token 未命中阻塞级诊断。",
                    hasRiskDiagnostic ? "高" : "低",
                    hasRiskDiagnostic ? "Brush.StatusError100" : "Brush.StatusSuccess100"),
                new ChangeImpactSimulationItem(
                    "交易语义",
                    financialSemantic ? "涉及涨跌、行情、图表、状态或风险语义，必须在真实交易页面切片里二次验收。" : "未直接命中涨跌 / 风险语义，可优先按组件状态和页面密度验收。",
                    financialSemantic ? "高" : "低",
                    financialSemantic ? "Brush.StatusWarning100" : "Brush.StatusSuccess100")
            };
        }

        /// <summary>
        /// The border colour follows the item's accent key, while the background is always the
        /// secondary surface. This way risk shows only on the outline.
        /// </summary>
        private Control CreateChangeImpactSimulationRow(ChangeImpactSimulationItem item)
        {
            var card = new FxBorder
            {
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            var stack = new FxStackPanel { Spacing = 4 };
            stack.Children.Add(new FxTextBlock { Text = item.Title + " · " + item.Risk + "风险", FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(CreateGovernanceSecondaryText(item.Detail));
            card.Child = stack;
            BorderExtension.SetBackgroundKey(card, "Brush.SurfaceSecondary");
            BorderExtension.SetBorderBrushKey(card, item.AccentKey);
            return card;
        }

        /// <summary>
        /// Rules are checked in priority order and the first match wins. Example: a 低 token with no
        /// risk diagnostic, a non-financial name, two client impacts, no 高 module and an override
        /// gets the third advice. Without the override it gets the last one.
        /// </summary>
        private static string BuildChangeImpactRecommendation(GovernanceHeatmapItem item, TokenPreviewSnapshot snapshot, IReadOnlyList<TokenDiagnosticItem> diagnostics, IReadOnlyList<ClientImpactItem> clientImpacts, IReadOnlyList<ClientPageAccessItem> accessItems)
        {
            var hasRiskDiagnostic = diagnostics.Any(IsRiskDiagnostic);
            var financialSemantic = IsFinancialSemanticToken(snapshot.TokenName);
            // Unlike the simulation rows, which count modules, this check only asks whether any 高
            // module exists.
            var highRiskClients = accessItems.Any(module => module.Risk == "高");
            // Because the financial test looks only at the name, any token whose name contains one
            // of the listed words gets the first advice, whatever its counts.
            if (item.Risk == "高" || hasRiskDiagnostic || financialSemantic)
            {
                return "建议：不要直接改根 token。优先新建或调整局部组件 token，在页面切片里验收后再决定是否上升为全局语义。";
            }

            // Reached only when the first rule fails, so a token with no client impacts is sent
            // here rather than toward release.
            if (clientImpacts.Count == 0 || highRiskClients)
            {
                return "建议：先补客户端接入或选择更局部的 token。当前影响链无法完全证明客户端会稳定同步。";
            }

            if (snapshot.IsOverridden)
            {
                return "建议：当前 token 已有覆盖值，可继续在现有覆盖上微调，并生成交付包记录变更理由。";
            }

            return "建议：影响范围可控，可在组件库预览、页面切片和自动验收通过后发布。";
        }

        /// <summary>
        /// Uses a plain substring test on the lower-cased name, not whole-word matching. A name
        /// containing "StatusWarning" matches on "status". A word such as "surprise" also matches,
        /// because it contains "rise".
        /// </summary>
        private static bool IsFinancialSemanticToken(string tokenName)
        {
            var normalized = tokenName.ToLowerInvariant();
            return normalized.Contains("price", StringComparison.Ordinal)
                || normalized.Contains("chart", StringComparison.Ordinal)
                || normalized.Contains("rise", StringComparison.Ordinal)
                || normalized.Contains("fall", StringComparison.Ordinal)
                || normalized.Contains("status", StringComparison.Ordinal)
                || normalized.Contains("warning", StringComparison.Ordinal)
                || normalized.Contains("error", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only the first 160 entries of _boundReferenceTokens, in their stored order, are scored,
        /// so later tokens never appear in the heatmap or the simulator.
        /// </summary>
        private IReadOnlyList<GovernanceHeatmapItem> BuildTokenHeatmapItems()
        {
            var result = new List<GovernanceHeatmapItem>();
            foreach (var definition in _boundReferenceTokens.Take(160))
            {
                // Each token gets its own snapshot here, which makes this loop the costly part of
                // every heatmap or simulator build.
                var snapshot = BuildTokenPreviewSnapshot(definition.TokenName, definition.Description);
                var componentCount = snapshot.AffectedTokens.Count;
                var directCount = snapshot.DirectBindings.Count;
                var derivedCount = snapshot.DerivedBindings.Count;
                // Any one strong signal is enough for a level. Eight direct bindings make a token 高
                // whatever its other counts. Three derived bindings make it at least 中, unless it
                // already reaches a 高 threshold.
                var risk = componentCount >= 12 || directCount >= 8
                    ? "高"
                    : componentCount >= 5 || derivedCount >= 3
                        ? "中"
                        : "低";
                // The accent brush follows the risk level, and any value other than 高 or 中 falls
                // to the success brush.
                var accent = risk switch
                {
                    "高" => "Brush.StatusError100",
                    "中" => "Brush.StatusWarning100",
                    _ => "Brush.StatusSuccess100"
                };
                result.Add(new GovernanceHeatmapItem(
                    definition.TokenName,
                    definition.Description,
                    componentCount,
                    directCount,
                    derivedCount,
                    risk,
                    accent,
                    snapshot.DefaultValue,
                    snapshot.CurrentValue,
                    snapshot.IsOverridden));
            }

            // Sorted by affected-token count, then direct bindings, both descending, then by name
            // ignoring case. Example: two tokens with 6 affected tokens and 2 direct bindings are
            // ordered alphabetically.
            return result
                .OrderByDescending(item => item.ComponentCount)
                .ThenByDescending(item => item.DirectCount)
                .ThenBy(item => item.TokenName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// The focus button updates the same shared selection fields as the simulator's apply
        /// button. After the refresh, the simulator therefore centres on this row's token.
        /// </summary>
        private Control CreateGovernanceHeatmapRow(GovernanceHeatmapItem item)
        {
            var focusButton = new FxButton
            {
                Content = "查看影响",
                Size = GalvaRiaControlSize.Small,
                LeadingIconKey = FigmaIconKeys.CommonSearch24,
                HorizontalAlignment = HorizontalAlignment.Left
            };
            focusButton.Click += (_, _) =>
            {
                _selectedPreviewTokenName = item.TokenName;
                _selectedPreviewTokenDescription = item.Description;
                RefreshPreviewRail();
                SetGovernanceToolStatus("已聚焦 " + item.TokenName + "，右侧证据面板会显示影响范围。", "Brush.StatusInfo100");
            };

            var card = new FxBorder
            {
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            var stack = new FxStackPanel
            {
                Spacing = 5
            };
            // Title and tags reuse the counts stored in the heatmap item, so they match the values
            // the risk level was computed from.
            stack.Children.Add(new FxTextBlock { Text = $"{item.TokenName} · {item.Risk}风险", FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap });
            stack.Children.Add(CreateGovernanceSecondaryText(item.Description));
            stack.Children.Add(CreatePreviewTagWrap(
                new[]
                {
                    $"组件 {item.ComponentCount}",
                    $"直接绑定 {item.DirectCount}",
                    $"派生 {item.DerivedCount}",
                    item.IsOverridden ? "已覆盖" : "默认值"
                },
                string.Empty));
            stack.Children.Add(CreateTokenBeforeAfterCompare(item));
            stack.Children.Add(focusButton);
            card.Child = stack;
            BorderExtension.SetBackgroundKey(card, "Brush.SurfacePrimary");
            BorderExtension.SetBorderBrushKey(card, item.AccentKey);
            return card;
        }

        /// <summary>
        /// Default and current values sit side by side. The current value switches to the warning
        /// brush only when the token is overridden.
        /// </summary>
        private Control CreateTokenBeforeAfterCompare(GovernanceHeatmapItem item)
        {
            var panel = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8
            };
            panel.Children.Add(CreateTokenCompareValueCard("默认", item.DefaultValue, "Brush.TextSecondary"));
            panel.Children.Add(CreateTokenCompareValueCard("当前", item.CurrentValue, item.IsOverridden ? "Brush.StatusWarning100" : "Brush.TextSecondary"));
            return panel;
        }

        /// <summary>
        /// The minimum width shrinks from 160 to 128 in compact density. A null or whitespace value
        /// is shown as 未解析 instead of an empty box.
        /// </summary>
        private Control CreateTokenCompareValueCard(string label, string value, string valueBrushKey)
        {
            var card = new FxBorder
            {
                MinWidth = IsCompactDensity ? 128 : 160,
                Padding = new Thickness(8),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4)
            };
            var stack = new FxStackPanel { Spacing = 2 };
            stack.Children.Add(CreatePreviewSubsectionLabel(label));
            stack.Children.Add(new FxTextBlock { Text = string.IsNullOrWhiteSpace(value) ? "未解析" : value, TextWrapping = TextWrapping.Wrap });
            card.Child = stack;
            BorderExtension.SetBackgroundKey(card, "Brush.SurfaceSecondary");
            BorderExtension.SetBorderBrushKey(card, "Brush.Border04");
            // Finds the value text block again by its position: index 1, after the label added
            // first. It then applies the caller's foreground key and the smaller font key. If the
            // child order changes, this styling is skipped without error.
            if (card.Child is FxStackPanel panel && panel.Children.Count > 1 && panel.Children[1] is FxTextBlock textBlock)
            {
                TextBlockExtension.SetForegroundKey(textBlock, valueBrushKey);
                TextBlockExtension.SetFontSizeKey(textBlock, FontKeys.Smaller);
            }

            return card;
        }

        /// <summary>
        /// Each guide entry carries a scenario, when to use it, when not to, a component type name
        /// and an icon key. The decision wizard is placed above the card grid.
        /// </summary>
        private Control BuildComponentDecisionGuide()
        {
            // nameof ties each entry to its component type, so renaming a type also renames the
            // label shown here.
            var items = new[]
            {
                new ComponentDecisionGuideItem("主操作 / 次操作", "页面主路径、确认、提交、刷新等明确动作。", "不要用按钮承载状态展示；状态用 Chip 或 Tag。", nameof(FxButton), FigmaIconKeys.CommonChecked24),
                new ComponentDecisionGuideItem("轻量提示浮层", "解释字段、补充信息、局部设置，不打断当前流程。", "涉及确认、破坏性操作或长表单时不要用 Popover。", nameof(FxPopover), FigmaIconKeys.CommonInfo24),
                new ComponentDecisionGuideItem("强确认弹窗", "撤单、删除、覆盖配置、风险确认等需要打断用户的场景。", "普通信息提示不要上 Dialog，优先 Toast 或 Inline Message。", nameof(GalvaRiaDialogWindow), FigmaIconKeys.CommonWarning24),
                new ComponentDecisionGuideItem("侧边配置面板", "字段管理、筛选、批量设置、需要保留上下文的编辑流程。", "两三个选项的小操作不要用 Drawer，Popover 更轻。", nameof(FxDrawer), FigmaIconKeys.CommonMenu24),
                new ComponentDecisionGuideItem("瞬时反馈", "保存成功、复制成功、后台任务开始/完成。", "需要用户决策或承载大量文本时不要用 Toast。", nameof(GalvaRiaToast), FigmaIconKeys.CommonBell24),
                new ComponentDecisionGuideItem("复杂数据浏览", "多列行情、成交、持仓、审计数据，支持扫描比较。", "少量键值信息不要上表格，用信息卡或描述列表。", nameof(FxDataGrid), FigmaIconKeys.CommonGridTrade24),
                new ComponentDecisionGuideItem("表单字段", "输入、选择、校验、辅助说明统一组合。", "不要临时拼 Label + TextBox，容易丢校验和无障碍语义。", nameof(GalvaRiaFormField), FigmaIconKeys.CommonEdit24)
            };

            // The spacing of 10 separates the wizard from the grid of guide cards.
            var panel = new FxStackPanel { Spacing = 10 };
            panel.Children.Add(CreateComponentDecisionWizard());

            var grid = new FxWrapPanel();
            // One card per entry, in array order. The wrap panel reflows the cards as the preview
            // width changes.
            foreach (var item in items)
            {
                grid.Children.Add(CreateComponentDecisionGuideCard(item));
            }

            panel.Children.Add(grid);
            return CreatePreviewCard("组件使用决策指南", panel);
        }
}
