/*
 * Builds the publish-check side of the component library panel: impact cards for a token,
 * clickable influence chips that jump to the workspace holding a token, a diagnostics section, and
 * the publish-check preview. Token names are sorted by their lowercased prefix, both to pick
 * impact scenes and to pick the workspace index a chip opens. Clicking a chip stores the selected
 * token name and description, then either switches workspace or refreshes the current editor tab
 * and preview rail. The publish preview computes its change, risk, warning and impact counts once
 * per build, shows them as tags, and passes the same numbers to the publish button, so a release
 * records the counts as they stood when the preview was built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using GalvaRia.UI;
using System.Collections.Concurrent;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Builds one impact card: the scene title in medium weight, the wrapped detail text, and a
    /// small ghost button that shows the impact's icon.
    /// </summary>
    private Control CreateClientImpactCard(ClientImpactItem impact)
    {
        FxButton openButton = new()
        {
            Content = "打开场景",
            LeadingIconKey = impact.IconKey,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The handler captures this impact, so each card's button opens its own WorkspaceIndex
        // through SelectWorkspace.
        openButton.Click += delegate
        {
            SelectWorkspace(impact.WorkspaceIndex);
        };

        FxBorder card = new()
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 4,
                Children =
                {
                    new FxTextBlock { Text = impact.Scene, FontWeight = FontWeight.Medium, TextWrapping = TextWrapping.Wrap },
                    CreatePreviewDescriptionText(impact.Detail),
                    openButton
                }
            }
        };
        card.SetBackgroundKey("Brush.SurfaceSecondary");
        card.SetBorderBrushKey("Brush.Border04");
        return card;
    }

    /// <summary>
    /// Each rule is tested on its own, so one token name can yield several scenes. For example,
    /// "Color.Surface.Button.Primary" lowercases to "color.surface.button.primary", which matches
    /// the button rule (workspace 7) and the surface rule (workspace 8). If no rule matches, a
    /// single fallback item with workspace 8 is added, so the list is never empty. tokenName must
    /// not be null, because ToLowerInvariant is called on it directly.
    /// </summary>
    private static IReadOnlyList<ClientImpactItem> BuildClientImpactItems(string tokenName)
    {
        string normalized = tokenName.ToLowerInvariant();
        List<ClientImpactItem> items = new();

        if (normalized.Contains("button", StringComparison.Ordinal) || normalized.StartsWith("color.surface.button", StringComparison.Ordinal))
        {
            items.Add(new ClientImpactItem("下单 / 工具栏按钮", "FxButton 会通过组件 token 即时响应，应检查主操作、次操作、禁用和加载态。", 7, FigmaIconKeys.CommonChecked24));
        }

        if (normalized.StartsWith("color.text.", StringComparison.Ordinal) || normalized.StartsWith("color.icon.", StringComparison.Ordinal))
        {
            items.Add(new ClientImpactItem("表格 / 表单 / 菜单文字", "持仓、委托、搜索、右键菜单和禁用项的可读性都需要复核。", 8, FigmaIconKeys.CommonGridTrade24));
        }

        if (normalized.StartsWith("color.surface.", StringComparison.Ordinal) || normalized.StartsWith("color.border.", StringComparison.Ordinal))
        {
            items.Add(new ClientImpactItem("弹窗 / 抽屉 / 卡片容器", "表单弹层、设置抽屉和右侧 inspector 会改变层级感和分隔强度。", 8, FigmaIconKeys.CommonMenu24));
        }

        if (normalized.StartsWith("color.price.", StringComparison.Ordinal) || normalized.StartsWith("color.chart.", StringComparison.Ordinal))
        {
            items.Add(new ClientImpactItem("行情 / 图表 / 涨跌语义", "这类 token 涉及金融语义，需同时检查行情表格、五档和图表回放场景。", 2, FigmaIconKeys.CommonGridTrade24));
        }

        // "radius" and "font" have no trailing separator, so any name that starts with these
        // letters matches. "layout-" needs the hyphen.
        if (normalized.StartsWith("radius", StringComparison.Ordinal) || normalized.StartsWith("layout-", StringComparison.Ordinal) || normalized.StartsWith("font", StringComparison.Ordinal))
        {
            items.Add(new ClientImpactItem("全局密度 / 字号 / 圆角", "应在下单区、表格、弹层和长文本状态中验证是否挤压或裁切。", 9, FigmaIconKeys.CommonViewGrid24));
        }

        if (items.Count == 0)
        {
            items.Add(new ClientImpactItem("状态矩阵和交易场景", "暂时没有专属场景映射，优先检查组件状态和交易终端综合预览。", 8, FigmaIconKeys.CommonSearch24));
        }

        return items;
    }

    /// <summary>
    /// Blank keys are dropped and duplicates are removed ignoring case, keeping the first spelling.
    /// Only the first 10 keys are kept. With nothing left, the empty text is shown in the secondary
    /// text brush instead of a panel.
    /// </summary>
    private Control CreateClickableInfluenceTagWrap(IEnumerable<string> rawKeys, string emptyText)
    {
        List<string> keys = rawKeys
            .Where(item => !string.IsNullOrWhiteSpace(item))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(10)
            .ToList();
        if (keys.Count == 0)
        {
            return new FxTextBlock
            {
                Text = emptyText,
                Foreground = Themes.Brushes["Brush.TextSecondary"]
            };
        }

        FxWrapPanel panel = new();
        foreach (string key in keys)
        {
            string displayKey = GetDisplayKeyForBrushKey(key);
            // A chip navigates by its display key only when that key is a color token. Otherwise
            // it keeps the raw key, so FindTokenWorkspaceIndex still gets a name it can sort.
            string navigateKey = IsColorToken(displayKey) ? displayKey : key;
            panel.Children.Add(CreateClickableInfluenceChip(displayKey, navigateKey));
        }

        return panel;
    }

    /// <summary>
    /// A chip shows displayKey with a hand cursor and trims long text with an ellipsis. Only a
    /// left-button press starts navigation. Hovering swaps the background to the quaternary
    /// surface, and leaving restores the secondary surface.
    /// </summary>
    private Control CreateClickableInfluenceChip(string displayKey, string navigateKey)
    {
        FxBorder chip = new()
        {
            Padding = new Thickness(6, 2),
            Margin = new Thickness(0, 0, 6, 6),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = new FxTextBlock
            {
                Text = displayKey,
                Foreground = Themes.Brushes["Brush.TextPrimary"],
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        };
        chip.SetBackgroundKey("Brush.SurfaceSecondary");
        chip.SetBorderBrushKey("Brush.Border04");
        chip.PointerPressed += delegate (object? sender, PointerPressedEventArgs e)
        {
            if (e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed)
            {
                NavigateAndSelectToken(navigateKey, displayKey);
            }
        };
        chip.PointerEntered += delegate (object? sender, PointerEventArgs e)
        {
            chip.SetBackgroundKey("Brush.SurfaceQuaternary");
        };
        chip.PointerExited += delegate (object? sender, PointerEventArgs e)
        {
            chip.SetBackgroundKey("Brush.SurfaceSecondary");
        };
        return chip;
    }

    /// <summary>
    /// The selected token fields are written before any refresh, so whichever refresh runs reads
    /// the new selection.
    /// </summary>
    private void NavigateAndSelectToken(string navigateKey, string displayKey)
    {
        int targetWorkspaceIndex = FindTokenWorkspaceIndex(navigateKey);

        _selectedPreviewTokenName = navigateKey;
        _selectedPreviewTokenDescription = displayKey;

        // The workspace changes only for a known index that differs from the current one. An index
        // of -1 (unknown token) or the same workspace falls through to the in-place refresh of the
        // editor tab and preview rail.
        if (targetWorkspaceIndex >= 0 && targetWorkspaceIndex != _workspaceIndex)
        {
            _workspaceIndex = targetWorkspaceIndex;
            UpdateWorkspaceNavigationSelection();
            RefreshCurrentContentTab(false);
        }
        else
        {
            RefreshCurrentEditorTab();
            RefreshPreviewRail();
        }
    }

    /// <summary>
    /// Returns 1 for base color families, 2 for price, link, menu and chart colors, and 0 for any
    /// other "color." name. It returns 3 for radius, border and shadow, 4 for layout, 5 for font
    /// and line-height, and -1 for a blank or unmatched name. The "color." branch is checked first,
    /// so "color.shadow.x" gives 1 while "shadow-sm" gives 3. Matching is on the lowercased name:
    /// "Color.Price.Up" gives 2.
    /// </summary>
    private static int FindTokenWorkspaceIndex(string tokenName)
    {
        if (string.IsNullOrWhiteSpace(tokenName))
        {
            return -1;
        }

        string normalized = tokenName.ToLowerInvariant();
        if (normalized.StartsWith("color.", StringComparison.Ordinal))
        {
            if (normalized.StartsWith("color.text.", StringComparison.Ordinal)
                || normalized.StartsWith("color.surface.", StringComparison.Ordinal)
                || normalized.StartsWith("color.border.", StringComparison.Ordinal)
                || normalized.StartsWith("color.icon.", StringComparison.Ordinal)
                || normalized.StartsWith("color.divider.", StringComparison.Ordinal)
                || normalized.StartsWith("color.shadow.", StringComparison.Ordinal)
                || normalized.StartsWith("color.mask.", StringComparison.Ordinal)
                || normalized.StartsWith("color.status.", StringComparison.Ordinal))
            {
                return 1;
            }

            if (normalized.StartsWith("color.price.", StringComparison.Ordinal)
                || normalized.StartsWith("color.link.", StringComparison.Ordinal)
                || normalized.StartsWith("color.menu.", StringComparison.Ordinal)
                || normalized.StartsWith("color.chart.", StringComparison.Ordinal))
            {
                return 2;
            }

            return 0;
        }

        if (normalized.StartsWith("radius", StringComparison.Ordinal)
            || normalized.StartsWith("border-", StringComparison.Ordinal)
            || normalized.StartsWith("shadow", StringComparison.Ordinal))
        {
            return 3;
        }

        if (normalized.StartsWith("layout-", StringComparison.Ordinal))
        {
            return 4;
        }

        if (normalized.StartsWith("font", StringComparison.Ordinal) || normalized.StartsWith("line-height", StringComparison.Ordinal))
        {
            return 5;
        }

        return -1;
    }

    /// <summary>
    /// Puts the section label first, then one row for each diagnostic that BuildTokenDiagnostics
    /// returns for the snapshot, in that order.
    /// </summary>
    private Control CreateTokenDiagnosticsSection(TokenPreviewSnapshot snapshot)
    {
        FxStackPanel section = new()
        {
            Spacing = 6
        };
        section.Children.Add(CreatePreviewSubsectionLabel("质量诊断"));
        foreach (TokenDiagnosticItem diagnostic in BuildTokenDiagnostics(snapshot))
        {
            section.Children.Add(CreateDiagnosticRow(diagnostic));
        }

        return section;
    }

    private Control BuildPublishCheckPreview()
    {
        (int totalChanges, int textVariantCount, int formulaCount, bool primarySeedChanged) = GetCurrentChangeCounts();
        IReadOnlyList<TokenDiagnosticItem> diagnostics = GetCurrentPublishDiagnostics();
        // Risk and warning are counted with separate predicates, so a diagnostic that matches both
        // is counted twice.
        int riskCount = diagnostics.Count(IsRiskDiagnostic);
        int warningCount = diagnostics.Count(IsWarningDiagnostic);
        // Every pending change kind adds to the count, and a changed primary seed adds one. For
        // example, 3 token changes, 2 text variants, 1 formula and a changed seed give 3 + 2 + 1 +
        // 1 = 7.
        int exportCandidateCount = totalChanges + textVariantCount + formulaCount + (primarySeedChanged ? 1 : 0);
        // With no selected token the impact is 0. Otherwise a full preview snapshot is built just
        // to read its affected-token count.
        int impactCount = string.IsNullOrWhiteSpace(_selectedPreviewTokenName)
            ? 0
            : BuildTokenPreviewSnapshot(_selectedPreviewTokenName, _selectedPreviewTokenDescription).AffectedTokens.Count;
        // Compact density uses 8 units between sections, otherwise 10.
        double sectionSpacing = IsCompactDensity ? 8 : 10;
        FxStackPanel panel = new()
        {
            Spacing = sectionSpacing,
            Children =
            {
                CreatePublishCheckSummary(exportCandidateCount, riskCount, warningCount, impactCount),
                CreatePreviewSubsectionLabel("主题发布闭环"),
                BuildThemeReleasePreview(exportCandidateCount, riskCount, warningCount, impactCount),
                CreatePreviewSubsectionLabel("视觉回归"),
                CreateVisualRegressionChecklist(),
                CreatePreviewSubsectionLabel("风险摘要"),
                CreatePublishRiskSummary(diagnostics),
                CreatePreviewSubsectionLabel("本主题变更"),
                CreateChangedTokenList(),
                CreatePreviewSubsectionLabel("撤销栈"),
                CreatePreviewTagWrap(new[]
                {
                    $"可撤销 {_undoStack.Count}",
                    $"可重做 {_redoStack.Count}"
                }, string.Empty)
            }
        };
        return panel;
    }

    /// <summary>
    /// The final tag depends only on riskCount, so warnings alone still show the exportable state.
    /// </summary>
    private Control CreatePublishCheckSummary(int totalChanges, int riskCount, int warningCount, int impactCount)
    {
        return new FxWrapPanel
        {
            Children =
            {
                CreatePreviewTag($"变更 {totalChanges}"),
                CreatePreviewTag($"风险 {riskCount}"),
                CreatePreviewTag($"警告 {warningCount}"),
                CreatePreviewTag($"影响 {impactCount}"),
                CreatePreviewTag(riskCount == 0 ? "可导出" : "需复核")
            }
        };
    }

    /// <summary>
    /// Builds the release block: state tags, a description, publish and rollback buttons, and up to
    /// three recent releases for the current theme.
    /// </summary>
    private Control BuildThemeReleasePreview(int totalChanges, int riskCount, int warningCount, int impactCount)
    {
        ThemeReleaseRecord? latestRelease = GetLatestThemeRelease();
        FxStackPanel panel = new()
        {
            Spacing = 8
        };

        panel.Children.Add(CreatePreviewTagWrap(new[]
        {
            GetCurrentThemeReleaseStateText(),
            latestRelease == null ? "暂无发布版本" : "最新 " + latestRelease.VersionId,
            $"预览 {_pendingColorOverrides.Count}",
            $"风险 {riskCount}",
            $"影响 {impactCount}"
        }, string.Empty));

        // The description changes with whether runtime preview overrides are still pending.
        panel.Children.Add(CreatePreviewDescriptionText(_pendingColorOverrides.Count > 0
            ? "当前仍有运行时预览值。发布会先把预览保存为草稿，再生成可回滚版本。"
            : "发布会把当前主题配置记录为一个回滚点；回滚只恢复组件库 token 配置，不切换客户端业务数据。"));

        FxWrapPanel actions = new();
        FxButton publishButton = new()
        {
            Content = "发布当前主题",
            LeadingIconKey = FigmaIconKeys.CommonChecked24,
            Variant = riskCount == 0 ? GalvaRiaButtonVariant.Primary : GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small
        };
        // The handler uses the counts passed into this method, so publishing records the values
        // from when this preview was built, not fresh ones.
        publishButton.Click += delegate
        {
            PublishCurrentThemeRelease(totalChanges, riskCount, warningCount, impactCount);
        };

        FxButton rollbackButton = new()
        {
            Content = "回滚上一版",
            LeadingIconKey = FigmaIconKeys.CommonRefresh24,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            IsEnabled = latestRelease != null
        };
        rollbackButton.Click += delegate
        {
            RollbackLatestThemeRelease();
        };

        actions.Children.Add(publishButton);
        actions.Children.Add(rollbackButton);
        panel.Children.Add(actions);

        // Only releases whose ThemeId equals the current theme id, ignoring case, are listed,
        // newest CreatedAt first, at most three.
        IReadOnlyList<ThemeReleaseRecord> recentReleases = _themeReleaseRecords
            .Where(release => string.Equals(release.ThemeId, ThemeManager.Current.CurrentThemeId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(release => release.CreatedAt)
            .Take(3)
            .ToArray();
        if (recentReleases.Count > 0)
        {
            panel.Children.Add(CreatePreviewSubsectionLabel("最近发布"));
            foreach (ThemeReleaseRecord release in recentReleases)
            {
                panel.Children.Add(CreateThemeReleaseRow(release));
            }
        }

        return panel;
    }

    private Control CreateThemeReleaseRow(ThemeReleaseRecord release)
    {
        FxBorder border = new()
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = new FxStackPanel
            {
                Spacing = 4,
                Children =
                {
                    new FxTextBlock
                    {
                        // The version id and title are separated by two spaces. The line below
                        // shows only the time of day (HH:mm:ss) of CreatedAt along with the stored
                        // counts.
                        Text = release.VersionId + "  " + release.Title,
                        FontWeight = FontWeight.Medium,
                        TextWrapping = TextWrapping.Wrap
                    },
                    CreatePreviewDescriptionText(
                        $"{release.CreatedAt:HH:mm:ss} · 变更 {release.ChangeCount} · 风险 {release.RiskCount} · 警告 {release.WarningCount} · 影响 {release.ImpactCount}")
                }
            }
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    private Control CreateVisualRegressionChecklist()
    {
        FxWrapPanel panel = new();
        foreach (string item in BuildVisualRegressionChecklistItems())
        {
            panel.Children.Add(CreatePreviewTag(item));
        }

        return panel;
    }

    /// <summary>
    /// A lazy iterator, so the theme, density and inversion check are read each time it is
    /// enumerated. The current theme id is passed twice to GetThemeDisplayName. The two fixed tags
    /// are always present, and the extra review tag appears only when IsThemeSurfaceLikelyInverted
    /// returns true.
    /// </summary>
    private IEnumerable<string> BuildVisualRegressionChecklistItems()
    {
        string currentTheme = GetThemeDisplayName(ThemeManager.Current.CurrentThemeId, ThemeManager.Current.CurrentThemeId);
        yield return "主题 " + currentTheme;
        yield return "密度 " + GetDensityDisplayName();
        yield return "列宽已收敛";
        yield return "滚动不裁切";
        if (IsThemeSurfaceLikelyInverted())
        {
            yield return "亮色资源待复核";
        }
    }

    /// <summary>
    /// Keeps the first three diagnostics that are risks or warnings, in their original order.
    /// </summary>
    private Control CreatePublishRiskSummary(IReadOnlyList<TokenDiagnosticItem> diagnostics)
    {
        IReadOnlyList<TokenDiagnosticItem> riskItems = diagnostics
            .Where(item => IsRiskDiagnostic(item) || IsWarningDiagnostic(item))
            .Take(3)
            .ToArray();

        // With none found, a single pass row with the success brush key is shown instead of an
        // empty panel.
        if (riskItems.Count == 0)
        {
            return CreateDiagnosticRow(new TokenDiagnosticItem(
                "通过",
                "当前选中 token 未检出阻塞风险",
                "可继续检查状态矩阵和交易场景；若已有变更，建议导出前再扫一遍九宫格视觉回归。",
                "Brush.StatusSuccess100"));
        }

        FxStackPanel panel = new()
        {
            Spacing = 6
        };

        foreach (TokenDiagnosticItem diagnostic in riskItems)
        {
            panel.Children.Add(CreateDiagnosticRow(diagnostic));
        }

        return panel;
    }

    private Control CreateChangedTokenList()
    {
        // The list is capped at 12 keys.
        IReadOnlyList<string> changedTokenKeys = CollectChangedTokenKeys().Take(12).ToArray();
        if (changedTokenKeys.Count == 0)
        {
            FxTextBlock emptyText = new()
            {
                Text = "当前主题未检出 token 覆盖。",
                TextWrapping = TextWrapping.Wrap
            };
            emptyText.SetForegroundKey("Brush.TextSecondary");
            emptyText.SetFontSizeKey(FontKeys.Smaller);
            return emptyText;
        }

        FxStackPanel panel = new()
        {
            Spacing = 4
        };

        foreach (string key in changedTokenKeys)
        {
            FxTextBlock text = new()
            {
                Text = key,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            text.SetForegroundKey("Brush.TextSecondary");
            text.SetFontSizeKey(FontKeys.Smaller);
            // Each key line is set up through EnableKeyCopy with its own key.
            EnableKeyCopy(text, key);
            panel.Children.Add(text);
        }

        return panel;
    }

    /// <summary>
    /// The second line shows referenceValue when it has non-whitespace text, else value. The value
    /// row below always shows value, so a card with no reference shows value twice.
    /// </summary>
    private Control CreateComparisonCard(string label, string value, string? colorValue, string? referenceValue, string foregroundKey)
    {
        FxBorder card = new()
        {
            Padding = new Thickness(8),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 4,
                Children =
                {
                    new FxTextBlock { Text = label, FontWeight = FontWeight.Medium },
                    new FxTextBlock
                    {
                        Text = string.IsNullOrWhiteSpace(referenceValue) ? value : referenceValue,
                        TextWrapping = TextWrapping.Wrap
                    },
                    CreatePreviewValueRow(value, colorValue, foregroundKey)
                }
            }
        };
        card.SetBackgroundKey("Brush.SurfaceSecondary");
        card.SetBorderBrushKey("Brush.Border04");
        return card;
    }

    /// <summary>
    /// A swatch is added before the text only when TryNormalizeColor accepts colorValue, and it
    /// uses the normalized string. The text brush is looked up by foregroundKey in Themes.Brushes
    /// once, when the row is built.
    /// </summary>
    private Control CreatePreviewValueRow(string value, string? colorValue, string foregroundKey)
    {
        FxStackPanel panel = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6
        };

        if (TryNormalizeColor(colorValue, out string normalized))
        {
            panel.Children.Add(CreatePreviewSwatch(normalized));
        }

        FxTextBlock text = new()
        {
            Text = value,
            Foreground = Themes.Brushes[foregroundKey],
            TextWrapping = TextWrapping.Wrap
        };
        panel.Children.Add(text);
        return panel;
    }
}
