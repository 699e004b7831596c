/*
 * Builds preview controls for the toggle-button and text-block variants, and assembles the
 * governance workbench view of the component library panel. BuildGovernanceWorkbench runs one
 * UI-debt scan and one token-manifest analysis. It passes those two results into the summary,
 * scoring, coverage and checklist sections, so they all show the same snapshot. The per-area
 * scores from BuildDesignQualityScoreItems are averaged into one release-health figure. Debt
 * samples are turned into migration suggestions by case-insensitive substring matching, and the
 * suggestion text then picks the label and workspace target of each row's button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using GalvaRia.UI;

using static GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryGovernanceAnalyzer;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Applies the preview state under the sidebar toggle key first, then passes the returned
    /// button to ApplyToggleButtonIconPropertyOverrides so the selected fill colors are layered
    /// onto it.
    /// </summary>
    private Control CreatePureIconSelectedFillToggleButtonVariantPreview(bool disabled)
    {
        return ApplyToggleButtonIconPropertyOverrides(ApplyPreviewState(new FxToggleButton
        {
            Variant = FxToggleButtonVariant.PureIconSelectedFill,
            IconKey = _selectedIconToggleButtonIconKey,
            HorizontalAlignment = HorizontalAlignment.Left
        }, "avalonia.selection.sidebarNavToggleButton.icon", disabled));
    }

    /// <summary>
    /// Each fill key is copied only when the selection is non-blank, so an empty selection leaves
    /// the button's own fill settings as they were. The same instance is returned so the call can
    /// wrap other calls.
    /// </summary>
    private FxToggleButton ApplyToggleButtonIconPropertyOverrides(FxToggleButton toggleButton)
    {
        if (!string.IsNullOrWhiteSpace(_selectedToggleButtonIconFillColorKey))
        {
            toggleButton.IconFillColorKey = _selectedToggleButtonIconFillColorKey;
        }

        if (!string.IsNullOrWhiteSpace(_selectedToggleButtonActiveIconFillColorKey))
        {
            toggleButton.ActiveIconFillColorKey = _selectedToggleButtonActiveIconFillColorKey;
        }

        return toggleButton;
    }

    /// <summary>
    /// Static because it reads no panel state: the label and component key are fixed.
    /// </summary>
    private static Control CreateCheckToggleButtonVariantPreview(bool disabled)
    {
        return ApplyPreviewState(new FxToggleButton
        {
            Variant = FxToggleButtonVariant.CheckToggle,
            Content = "双胶纸",
            HorizontalAlignment = HorizontalAlignment.Left
        }, "avalonia.selection.checkToggleButton", disabled);
    }

    /// <summary>
    /// Only the font family is bound dynamically; the other settings are plain values. The font
    /// weight is assigned only when a value is passed, so by default the variant keeps its own
    /// weight.
    /// </summary>
    private static FxTextBlock CreateFxTextBlockPreview(
        string text,
        FxTextBlockVariant variant = FxTextBlockVariant.Heading1,
        FontWeight? fontWeight = null,
        TextWrapping textWrapping = TextWrapping.NoWrap,
        double opacity = 1)
    {
        var textBlock = new FxTextBlock
        {
            Text = text,
            Variant = variant,
            TextWrapping = textWrapping,
            Opacity = opacity
        };
        // A dynamic resource binding rather than a one-time lookup, so a later change to the
        // FontKeys.Family resource reaches this preview without rebuilding it.
        textBlock.Bind(Avalonia.Controls.TextBlock.FontFamilyProperty, new DynamicResourceExtension(FontKeys.Family));
        if (fontWeight.HasValue)
        {
            textBlock.FontWeight = fontWeight.Value;
        }

        return textBlock;
    }

    /// <summary>
    /// The component key drives the text, variant, bold-weight key and default boldness. Because
    /// the flags are combined with OR, forceBold can turn bold on for a key that is not bold by
    /// default but can never turn it off.
    /// </summary>
    private FxTextBlock CreateFxTextBlockVariantPreview(BasicComponentVariantOption option, bool disabled, bool forceBold)
    {
        var content = GetFxTextBlockPreviewContent(option.ComponentKey);
        var textBlock = CreateFxTextBlockPreview(content.Text, content.Variant);
        textBlock.BoldFontWeightKey = GetFxTextBlockBoldFontWeightKey(option.ComponentKey);
        textBlock.IsBold = forceBold || GetFxTextBlockIsBold(option.ComponentKey);
        return ApplyPreviewState(textBlock, option.ComponentKey, disabled);
    }

    /// <summary>
    /// Any key not listed, including null-free unknown keys, falls back to body text. The caption
    /// key maps to the Description variant rather than a variant of the same name.
    /// </summary>
    private static (string Text, FxTextBlockVariant Variant) GetFxTextBlockPreviewContent(string componentKey)
    {
        return componentKey switch
        {
            "avalonia.text.displayTitle" => ("展示标题", FxTextBlockVariant.DisplayTitle),
            "avalonia.text.largeTitle" => ("加大标题", FxTextBlockVariant.LargeTitle),
            "avalonia.text.heading1" => ("一级标题", FxTextBlockVariant.Heading1),
            "avalonia.text.heading2" => ("二级标题", FxTextBlockVariant.Heading2),
            "avalonia.text.heading3" => ("三级标题", FxTextBlockVariant.Heading3),
            "avalonia.text.caption" => ("说明", FxTextBlockVariant.Description),
            _ => ("一般正文", FxTextBlockVariant.Body)
        };
    }


    /// <summary>
    /// The order of the Add calls is the on-screen order of the sections. Spacing follows density:
    /// compact gives 10, comfortable gives 16, and anything else gives 14.
    /// </summary>
    private Control BuildGovernanceWorkbench()
    {
        // Both analyses run once per build, and their results are shared by every section below
        // that takes them.
        var debt = ComponentLibraryGovernanceAnalyzer.ScanUiDebt();
        var manifest = ComponentLibraryGovernanceAnalyzer.AnalyzeTokenManifest();
        var panel = new FxStackPanel
        {
            Spacing = IsCompactDensity ? 10 : IsComfortableDensity ? 16 : 14
        };

        panel.Children.Add(CreateSectionHeader("治理中心", "把组件 Playground、Token 闭环、视觉回归、业务债务、图标治理、Figma 同步和表单弹层统一收到同一个工具台视图。"));
        panel.Children.Add(BuildGovernanceSummary(debt, manifest));
        panel.Children.Add(BuildDesignQualityScoreCenter(debt, manifest));
        panel.Children.Add(BuildClientRuntimeCoverage(debt));
        panel.Children.Add(BuildClientAccessGovernanceList(debt));
        panel.Children.Add(BuildClientPageAccessMap());
        panel.Children.Add(BuildGovernanceActionBar(debt, manifest));
        panel.Children.Add(BuildGovernanceTaskModeHome(debt, manifest));
        panel.Children.Add(BuildGovernanceScenarioSearch());
        panel.Children.Add(BuildClientScenarioValidationPanel());
        panel.Children.Add(BuildClientPageSliceWorkbench());
        panel.Children.Add(BuildDesignerToolbenchPanel());
        // These five sections pass true as the third argument to CreateGovernanceSection; the
        // sections after them use its default.
        panel.Children.Add(CreateGovernanceSection("设计变更影响模拟器", BuildDesignChangeImpactSimulator(), true));
        panel.Children.Add(CreateGovernanceSection("Token 影响热力图", BuildGovernanceTokenImpactHeatmap(), true));
        panel.Children.Add(CreateGovernanceSection("组件使用决策指南", BuildComponentDecisionGuide(), true));
        panel.Children.Add(CreateGovernanceSection("交互行为 Token 化", BuildInteractionBehaviorTokenPanel(), true));
        panel.Children.Add(CreateGovernanceSection("债务扫描", BuildGovernanceDebtScanner(debt), true));
        panel.Children.Add(CreateGovernanceSection("视觉回归矩阵", BuildGovernanceRegressionMatrix()));
        panel.Children.Add(CreateGovernanceSection("Token / Figma 同步", BuildGovernanceTokenAndFigmaPanel(manifest)));
        panel.Children.Add(CreateGovernanceSection("图标中心", BuildGovernanceIconCenter()));
        panel.Children.Add(CreateGovernanceSection("代码示例", BuildGovernanceCodeExamplesPanel()));
        panel.Children.Add(CreateGovernanceSection("表单 / 弹层", BuildGovernanceOverlayFormPanel()));
        return panel;
    }

    /// <summary>
    /// Produces four metric cards. The token card shows "--" and a warning accent when no manifest
    /// was found. The debt card turns green only at a total of exactly zero. The icon card adds the
    /// geometry and drawing key counts.
    /// </summary>
    private Control BuildGovernanceSummary(UiDebtScanResult debt, TokenManifestSummary manifest)
    {
        var metrics = new[]
        {
            new GovernanceMetric("控件", ComponentLibraryGovernanceAnalyzer.CountFxAndSemanticControls().ToString(), "Fx* / GalvaRia* 可用能力", "Brush.StatusInfo100"),
            new GovernanceMetric("Token", manifest.Found ? manifest.ComponentCount.ToString() : "--", manifest.Detail, manifest.Found ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new GovernanceMetric("债务", ComponentLibraryGovernanceAnalyzer.CalculateDebtTotal(debt).ToString(), "裸控件 / 颜色 / 字号 / Window", ComponentLibraryGovernanceAnalyzer.CalculateDebtTotal(debt) == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new GovernanceMetric("图标", (_geometryKeys.Count + _drawingKeys.Count).ToString(), "已按 Geometry / Drawing 统计", "Brush.StatusInfo100")
        };

        var row = new FxWrapPanel();
        foreach (var metric in metrics)
        {
            row.Children.Add(CreateGovernanceMetricCard(metric));
        }

        return row;
    }

    /// <summary>
    /// fxSignals adds Fx semantic usages, theme-token listeners and dynamic bindings. A total of
    /// zero selects the warning explanation instead of the live-sync explanation.
    /// </summary>
    private Control BuildClientRuntimeCoverage(UiDebtScanResult debt)
    {
        var legacyDebt = ComponentLibraryGovernanceAnalyzer.CalculateDebtTotal(debt);
        var fxSignals = debt.FxSemanticUsages + debt.ThemeTokenListeners + debt.DynamicThemeBindings;
        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreatePreviewTagWrap([
            $"Fx/GalvaRia 接入 {debt.FxSemanticUsages}",
            $"主题监听 {debt.ThemeTokenListeners}",
            $"动态绑定 {debt.DynamicThemeBindings}",
            $"未接入债务 {legacyDebt}",
            $"预览待保存 {_pendingColorOverrides.Count}"
        ]));
        panel.Children.Add(CreateGovernanceSecondaryText(fxSignals == 0
            ? "未扫描到客户端运行时联动信号。设计师在组件库调参后，客户端可能只有部分区域会变化，需要优先迁移裸控件和硬编码颜色。"
            : "组件库通过 ThemeManager.TokenChanged 和动态资源绑定驱动同进程客户端实时变化；下面的债务扫描用于识别仍不会响应的区域。"));
        var actions = new FxWrapPanel();
        // Variant and IsEnabled are read from the pending override count once, here. With no
        // pending overrides, both buttons are disabled and save falls back to the secondary style.
        var apply = new FxButton
        {
            Content = "保存当前预览",
            LeadingIconKey = FigmaIconKeys.CommonChecked24,
            Variant = _pendingColorOverrides.Count > 0 ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            IsEnabled = _pendingColorOverrides.Count > 0
        };
        apply.Click += (_, _) => SaveRuntimePreviewOverrides();
        var discard = new FxButton
        {
            Content = "放弃当前预览",
            LeadingIconKey = FigmaIconKeys.CommonRefresh24,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            IsEnabled = _pendingColorOverrides.Count > 0
        };
        discard.Click += (_, _) => DiscardRuntimePreviewOverrides();
        actions.Children.Add(apply);
        actions.Children.Add(discard);
        panel.Children.Add(actions);
        return CreatePreviewCard("客户端实时联动覆盖", panel);
    }

    /// <summary>
    /// EnsureGovernanceChecklist must run before the score items are built, because the acceptance
    /// score reads _governanceChecklist. The overall figure is the rounded mean of the item scores,
    /// or 0 when there are none. For example, scores of 100, 50, 90, 60, 80 and 92 average 78.67,
    /// which rounds to 79 and falls in the 70–84 review band. Math.Round uses banker's rounding, so
    /// a mean of 78.5 gives 78.
    /// </summary>
    private Control BuildDesignQualityScoreCenter(UiDebtScanResult debt, TokenManifestSummary manifest)
    {
        EnsureGovernanceChecklist();
        var items = BuildDesignQualityScoreItems(debt, manifest);
        var overall = items.Count == 0 ? 0 : (int)Math.Round(items.Average(item => item.Score));
        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreatePreviewTagWrap([
            $"发布健康度 {overall}/100",
            overall >= 85 ? "可发布" : overall >= 70 ? "需复核" : "暂缓发布",
            $"接入债务 {ComponentLibraryGovernanceAnalyzer.CalculateDebtTotal(debt)}",
            $"Token {manifest.ComponentCount}"
        ]));
        panel.Children.Add(CreateGovernanceSecondaryText("质量评分把 token 风险、客户端接入、动态主题、Figma 一致性和验收进度汇总到一个发布判断里，避免设计师在多个面板之间来回推断。"));
        foreach (var item in items)
        {
            panel.Children.Add(CreateDesignQualityScoreRow(item));
        }

        return CreatePreviewCard("设计质量评分中心", panel);
    }

    /// <summary>
    /// Every penalty uses integer division before ClampScore. For example, a debt total of 30 gives
    /// 100 - 2 = 98, and 900 fx signals give a dynamic-theme score of 50. Two high-risk and five
    /// medium-risk tokens give 100 - 16 - 15 = 69. A manifest fallback depth of 3 gives 76.
    /// </summary>
    private IReadOnlyList<DesignQualityScoreItem> BuildDesignQualityScoreItems(UiDebtScanResult debt, TokenManifestSummary manifest)
    {
        var debtTotal = ComponentLibraryGovernanceAnalyzer.CalculateDebtTotal(debt);
        var fxSignals = debt.FxSemanticUsages + debt.ThemeTokenListeners + debt.DynamicThemeBindings;
        // The zero-count guards keep the percentage below from dividing by zero. Seven of nine
        // items checked gives 700 / 9 = 77.
        var checklistChecked = _governanceChecklist.Count == 0 ? 0 : _governanceChecklist.Count(item => item.IsChecked);
        var checklistScore = _governanceChecklist.Count == 0 ? 0 : checklistChecked * 100 / _governanceChecklist.Count;
        var heatmapItems = BuildTokenHeatmapItems();
        var heatmapHigh = heatmapItems.Count(item => item.Risk == "高");
        var heatmapMedium = heatmapItems.Count(item => item.Risk == "中");
        var tokenRiskScore = ClampScore(100 - heatmapHigh * 8 - heatmapMedium * 3);
        // The path box may be null, so the null-conditional chain collapses that case to an empty
        // path. A blank path skips file analysis and uses an invalid summary, which fixes the
        // consistency score at 60.
        var figmaPath = _governanceFigmaTokenPathBox?.Text?.Trim() ?? string.Empty;
        var figma = string.IsNullOrWhiteSpace(figmaPath)
            ? new FigmaPreflightSummary(false, 0, 0, 0, 0, 0, 0, 0, 0, 0, Array.Empty<string>(), Array.Empty<string>(), "未选择 Figma token JSON。")
            : AnalyzeFigmaTokenFile(figmaPath);
        return
        [
            new DesignQualityScoreItem("客户端接入", ClampScore(100 - debtTotal / 12), $"未接入债务 {debtTotal}；裸控件、硬编码颜色和原生 Window 越少越安全。", debtTotal == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new DesignQualityScoreItem("动态主题", ClampScore(fxSignals / 18), $"扫描到 Fx/GalvaRia 接入 {debt.FxSemanticUsages}、主题监听 {debt.ThemeTokenListeners}、动态绑定 {debt.DynamicThemeBindings}。", fxSignals > 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new DesignQualityScoreItem("Token 风险", tokenRiskScore, $"高风险 token {heatmapHigh}，中风险 token {heatmapMedium}；优先复核影响面大的根 token。", heatmapHigh == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new DesignQualityScoreItem("Figma 一致性", figma.IsValid ? ClampScore(100 - figma.PotentialRemoveCount / 10 - figma.NewTokenCount / 12) : 60, figma.Detail, figma.IsValid ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new DesignQualityScoreItem("验收进度", checklistScore, $"设计验收清单 {checklistChecked}/{_governanceChecklist.Count}；发版前至少完成主题、状态、密度、长文本和视觉回归。", checklistScore >= 80 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100"),
            new DesignQualityScoreItem("Manifest 健康", manifest.Found ? ClampScore(100 - manifest.MaxFallbackDepth * 8) : 50, manifest.Detail, manifest.Found ? "Brush.StatusSuccess100" : "Brush.StatusWarning100")
        ];
    }

    /// <summary>
    /// The border brush uses the item's accent key, so the row outline shows success or warning
    /// status next to the numeric score.
    /// </summary>
    private Control CreateDesignQualityScoreRow(DesignQualityScoreItem item)
    {
        var border = new FxBorder
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        var content = new FxStackPanel { Spacing = 4 };
        content.Children.Add(new FxTextBlock
        {
            Text = $"{item.Title} · {item.Score}/100",
            FontWeight = FontWeight.Medium,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(CreateGovernanceSecondaryText(item.Detail));
        border.Child = content;
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey(item.AccentKey);
        return border;
    }

    /// <summary>
    /// Lists at most the first eight debt samples. The "no high-priority debt" message appears only
    /// when the sample list is completely empty.
    /// </summary>
    private Control BuildClientAccessGovernanceList(UiDebtScanResult debt)
    {
        var panel = new FxStackPanel { Spacing = 8 };
        panel.Children.Add(CreatePreviewTagWrap([
            $"裸控件 {debt.BareAvaloniaControls}",
            $"硬编码颜色 {debt.HardcodedColors}",
            $"固定字号 {debt.FixedFontSizes}",
            $"原生 Window {debt.NativeWindows}",
            $"动态绑定 {debt.DynamicThemeBindings}"
        ]));
        panel.Children.Add(CreateGovernanceSecondaryText("这张清单用于把组件库能力真正推到客户端：每个债务样本都对应一个迁移方向，而不是只给扫描数字。"));
        foreach (var sample in debt.Samples.Take(8))
        {
            panel.Children.Add(CreateClientAccessDebtRow(sample));
        }

        if (debt.Samples.Count == 0)
        {
            panel.Children.Add(CreateGovernanceSecondaryText("当前扫描没有发现高优先级接入债务。"));
        }

        return CreatePreviewCard("客户端接入治理清单", panel);
    }

    /// <summary>
    /// Both the button label and its target workspace are chosen from the suggestion text, not from
    /// the sample itself. Only the bare-control suggestion contains "Button", so only that case
    /// selects workspace 7; window, color, font-size and fallback suggestions all select 8.
    /// </summary>
    private Control CreateClientAccessDebtRow(string sample)
    {
        var suggestion = BuildClientAccessSuggestion(sample);
        var action = new FxButton
        {
            Content = suggestion.Contains("Window", StringComparison.OrdinalIgnoreCase) ? "看弹窗规范" : "看组件切片",
            LeadingIconKey = FigmaIconKeys.CommonSearch24,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        action.Click += (_, _) => SelectWorkspace(suggestion.Contains("Button", StringComparison.OrdinalIgnoreCase) ? 7 : 8);
        var border = new FxBorder
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4)
        };
        var content = new FxStackPanel { Spacing = 4 };
        content.Children.Add(new FxTextBlock { Text = sample, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap });
        content.Children.Add(CreateGovernanceSecondaryText(suggestion));
        content.Children.Add(action);
        border.Child = content;
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// The checks run in order and the first match wins. For example, a sample mentioning both
    /// Window and a hard-coded color gets the window suggestion. All matches ignore case, and a
    /// sample that matches nothing gets the generic page-slice review suggestion.
    /// </summary>
    private static string BuildClientAccessSuggestion(string sample)
    {
        if (sample.Contains("Window", StringComparison.OrdinalIgnoreCase))
        {
            return "建议迁移到 GalvaRiaWindow / GalvaRiaDialogWindow，并接入统一弹层焦点、主题和按钮策略。";
        }

        if (sample.Contains("硬编码颜色", StringComparison.OrdinalIgnoreCase) || sample.Contains("SolidColorBrush", StringComparison.OrdinalIgnoreCase))
        {
            return "建议改用 BrushKeys 或组件 token，并通过 SetBackgroundKey / SetForegroundKey / 动态绑定响应主题。";
        }

        if (sample.Contains("固定字号", StringComparison.OrdinalIgnoreCase))
        {
            return "建议改用 FontKeys / SetFontSizeKey，避免密度和缩放场景下出现截断。";
        }

        if (sample.Contains("裸控件", StringComparison.OrdinalIgnoreCase))
        {
            return "建议优先替换为 FxButton、FxTextBox、FxDataGrid、GalvaRiaFormField 等组件库控件。";
        }

        return "建议按页面切片复核该处是否响应组件库 token 与动态主题。";
    }
}
