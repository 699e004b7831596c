/*
 * Builds the preview rail beside the component library and the evidence view for whichever token
 * the user last selected. It also produces a stable text fingerprint of a workbench snapshot and
 * opens the layout diagnostics settings window. BuildPreviewRail stacks a header above titled
 * cards. In the token card, BuildSelectedTokenPreview resolves _selectedPreviewTokenName into a
 * single TokenPreviewSnapshot through BuildTokenPreviewSnapshot, and every Create*Section method
 * then reads from that same snapshot. Panel state that these methods share includes
 * _pendingColorOverrides, _selectedPreviewTokenName, _workspaceIndex, the density flags and
 * _layoutDiagnosticsSettingsWindow.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.Business.Appearance;
using GalvaRia.Http;
using GalvaRia.UI;
using System.Text.Json;
using System.Xml.Serialization;

namespace GalvaRia.CompositeControl.ComponentLibrary
{
    internal sealed partial class ComponentLibraryPanel : Border
    {
        /// <summary>
        /// Flattens theme id, font family, font scale and every override map into one '|'-joined
        /// string, so two snapshots with the same settings yield the same text. Each entry carries
        /// a short prefix naming its source map, so equal keys from different maps stay distinct: a
        /// font size override Body=14 becomes "fs:Body=14", while a metric override with the same
        /// key and value becomes "m:Body=14".
        /// </summary>
        private static string CreateSnapshotFingerprint(WorkbenchSnapshot snapshot)
        {
            List<string> values =
            [
                snapshot.Config.ThemeId,
                snapshot.Config.FontFamily,
                FormatDouble(snapshot.Config.FontScale)
            ];

            // Each map is sorted by key, ignoring case, before it is appended. This makes the
            // result independent of dictionary enumeration order, which is what lets the string
            // serve as a comparison key.
            values.AddRange(snapshot.Config.FontSizeOverrides
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => $"fs:{item.Key}={item.Value}"));
            values.AddRange(snapshot.Config.MetricTokenOverrides
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => $"m:{item.Key}={item.Value}"));
            values.AddRange(snapshot.Config.FontFamilyTokenOverrides
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => $"ff:{item.Key}={item.Value}"));
            // Pending color overrides hold a pair of values, and both are written out separated by
            // '/'.
            values.AddRange(snapshot.PendingColorOverrides
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                .Select(item => $"p:{item.Key}={item.Value.Item1}/{item.Value.Item2}"));

            // Per-theme color overrides are nested two levels deep. Themes are ordered first, then
            // the tokens within each theme, and each entry is written as
            // c:theme:token=BrushKey/ResourceKey/ColorValue.
            foreach ((string themeId, Dictionary<string, AppearanceColorTokenOverride> values2) in snapshot.Config.ThemeColorTokenOverrides
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                values.AddRange(values2
                    .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(item => $"c:{themeId}:{item.Key}={item.Value.BrushKey}/{item.Value.ResourceKey}/{item.Value.ColorValue}"));
            }

            // Semantic reference overrides follow the same two-level ordering as the color
            // overrides, but they hold a single string value per token.
            foreach ((string themeId, Dictionary<string, string> values2) in snapshot.Config.ThemeSemanticTokenRefOverrides
                .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase))
            {
                values.AddRange(values2
                    .OrderBy(item => item.Key, StringComparer.OrdinalIgnoreCase)
                    .Select(item => $"r:{themeId}:{item.Key}={item.Value}"));
            }

            return string.Join("|", values);
        }

        /// <summary>
        /// Allows only one settings window at a time: if the tracked window is still visible, it is
        /// brought forward instead of opening a second one.
        /// </summary>
        private void OpenLayoutDiagnosticsSettings()
        {
            if (_layoutDiagnosticsSettingsWindow is { IsVisible: true })
            {
                _layoutDiagnosticsSettingsWindow.Activate();
                return;
            }

            LayoutDiagnosticsSettingsWindow settingsWindow = new();
            _layoutDiagnosticsSettingsWindow = settingsWindow;
            // On close, the field is cleared so the next call creates a fresh window, and the
            // toolbar content is rebuilt through BuildToolbar.
            settingsWindow.Closed += (_, _) =>
            {
                _layoutDiagnosticsSettingsWindow = null;
                _toolbarHost.Content = BuildToolbar();
            };

            // The window is shown as an owned child when this panel is hosted in a Window.
            // Otherwise it is shown without an owner.
            if (TopLevel.GetTopLevel(this) is Window owner)
            {
                settingsWindow.Show(owner);
            }
            else
            {
                settingsWindow.Show();
            }
        }

        /// <summary>
        /// Spacing depends on density: compact gives 8, comfortable gives 12, and anything else
        /// gives 10. The compact check comes first.
        /// </summary>
        private Control BuildPreviewRail()
        {
            FxStackPanel panel = new()
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Spacing = IsCompactDensity ? 8d : IsComfortableDensity ? 12d : 10d
            };

            // Cards appear in a fixed order: header, runtime link, selected token evidence,
            // publish check, state matrix, trading scenario and drag preview. Each card rebuilds
            // its content from the current state whenever the rail is built.
            panel.Children.Add(BuildPreviewRailHeader());
            panel.Children.Add(CreatePreviewCard("客户端联动", BuildRuntimeLinkPreview()));
            panel.Children.Add(CreatePreviewCard("证据面板", BuildSelectedTokenPreview()));
            panel.Children.Add(CreatePreviewCard("发布检查", BuildPublishCheckPreview()));
            panel.Children.Add(CreatePreviewCard("状态矩阵", BuildCompactStateMatrixPreview()));
            panel.Children.Add(CreatePreviewCard("交易终端场景", BuildTradingScenarioPreview()));
            panel.Children.Add(CreatePreviewCard("组件拖拽中间态", BuildDragInteractionPreview()));
            return panel;
        }

        /// <summary>
        /// Shows a semibold title and a secondary-colored, smaller hint line whose text depends on
        /// the active workspace.
        /// </summary>
        private Control BuildPreviewRailHeader()
        {
            FxStackPanel panel = new()
            {
                Spacing = 4d
            };

            panel.Children.Add(new FxTextBlock
            {
                Text = "证据面板",
                FontWeight = FontWeight.SemiBold
            });

            FxTextBlock hint = new()
            {
                Text = GetWorkspacePreviewHint(),
                TextWrapping = TextWrapping.Wrap
            };
            hint.SetForegroundKey("Brush.TextSecondary");
            hint.SetFontSizeKey(FontKeys.Smaller);
            panel.Children.Add(hint);
            return panel;
        }

        /// <summary>
        /// A null, empty or whitespace-only selection shows an instruction text instead of the
        /// sections. Otherwise the snapshot is built once and passed to all five sections.
        /// </summary>
        private Control BuildSelectedTokenPreview()
        {
            if (string.IsNullOrWhiteSpace(_selectedPreviewTokenName))
            {
                return new FxTextBlock
                {
                    Text = "单击任意 Token 行以查看默认值、当前值、影响范围与变更对比。",
                    TextWrapping = TextWrapping.Wrap
                };
            }

            TokenPreviewSnapshot snapshot = BuildTokenPreviewSnapshot(_selectedPreviewTokenName, _selectedPreviewTokenDescription);
            FxStackPanel panel = new()
            {
                Spacing = IsCompactDensity ? 8d : 10d
            };

            panel.Children.Add(CreateTokenContextHeader(snapshot));
            panel.Children.Add(CreateClientRuntimeImpactSection(snapshot));
            panel.Children.Add(CreateTokenComparisonSection(snapshot));
            panel.Children.Add(CreateTokenDiagnosticsSection(snapshot));
            panel.Children.Add(CreateTokenInfluenceSection(snapshot));
            return panel;
        }

        /// <summary>
        /// savedCount adds theme, typography and other change counts, plus one when an icon config
        /// exists. For example, 3 theme, 2 typography and 0 other changes with an icon config give
        /// 6.
        /// </summary>
        private Control BuildRuntimeLinkPreview()
        {
            (int themeChanges, int typographyChanges, int otherChanges, bool hasIconConfig) = GetCurrentChangeCounts();
            int savedCount = themeChanges + typographyChanges + otherChanges + (hasIconConfig ? 1 : 0);
            FxStackPanel panel = new()
            {
                Spacing = 8d
            };

            // The tags report the pending preview count, the saved count, the release state and
            // the current theme's display name.
            panel.Children.Add(CreatePreviewTagWrap(new[]
            {
                "同进程实时",
                GetCurrentThemeReleaseStateText(),
                $"预览 {_pendingColorOverrides.Count}",
                $"已保存 {savedCount}",
                $"主题 {GetThemeDisplayName(ThemeManager.Current.CurrentThemeId, ThemeManager.Current.CurrentThemeId)}"
            }, string.Empty));

            // The explanatory text switches on whether there are pending color overrides.
            panel.Children.Add(new FxTextBlock
            {
                Text = _pendingColorOverrides.Count == 0
                    ? "当前没有未保存的预览值。修改 token 后，已接入 ThemeManager.TokenChanged 的客户端控件会立即响应。"
                    : "预览值已写入运行时资源，客户端可立即查看效果；确认后再保存到当前主题。",
                TextWrapping = TextWrapping.Wrap
            });
            ((FxTextBlock)panel.Children[^1]).SetForegroundKey("Brush.TextSecondary");
            ((FxTextBlock)panel.Children[^1]).SetFontSizeKey(FontKeys.Smaller);

            // Save and discard buttons are added only while pending overrides exist. They call
            // SaveRuntimePreviewOverrides and DiscardRuntimePreviewOverrides respectively.
            if (_pendingColorOverrides.Count > 0)
            {
                FxWrapPanel actionPanel = new();
                FxButton saveButton = new() { Content = "保存预览", LeadingIconKey = FigmaIconKeys.CommonChecked24, Variant = GalvaRiaButtonVariant.Primary, Size = GalvaRiaControlSize.Small };
                saveButton.Click += (_, _) => SaveRuntimePreviewOverrides();
                FxButton discardButton = new() { Content = "放弃预览", LeadingIconKey = FigmaIconKeys.CommonRefresh24, Variant = GalvaRiaButtonVariant.Secondary, Size = GalvaRiaControlSize.Small };
                discardButton.Click += (_, _) => DiscardRuntimePreviewOverrides();
                actionPanel.Children.Add(saveButton);
                actionPanel.Children.Add(discardButton);
                panel.Children.Add(actionPanel);
            }

            return panel;
        }

        /// <summary>
        /// Indices 0 through 8 map to their own hints. Any other value, including a negative one,
        /// falls through to the governance center text.
        /// </summary>
        private string GetWorkspacePreviewHint()
        {
            return _workspaceIndex switch
            {
                0 => "Raw token 变动会级联到语义色和业务色。",
                1 => "语义色主要影响 Surface / Text / Icon / Border。",
                2 => "业务色用于涨跌、链接、状态和菜单。",
                3 => "外观 token 会直接改变圆角、描边和阴影。",
                4 => "布局 token 会改变工具面板的密度和扫读节奏。",
                5 => "字体排印需同时检查表格、表单和弹层。",
                6 => "图标需同时检查默认、Hover、Active 和 Disabled。",
                7 => "基础组件将属性编辑和状态预览放在同一工作流。",
                8 => "通用组件要放回真实业务片段里检查。",
                _ => "治理中心把 Playground、Token、回归、债务和 Figma 同步收到一个验收视图。",
            };
        }

        /// <summary>
        /// Non-color tokens resolve to one value that is used as both the default and the current
        /// value. They get no references, colors or bindings, and are never marked overridden; only
        /// their influences are looked up.
        /// </summary>
        private TokenPreviewSnapshot BuildTokenPreviewSnapshot(string tokenName, string description)
        {
            bool isColorToken = IsColorToken(tokenName);
            string kind = GetTokenKindText(tokenName);

            if (!isColorToken)
            {
                string fixedValue = ResolveMetricOrTextValue(tokenName);
                return new TokenPreviewSnapshot(
                    tokenName,
                    description,
                    kind,
                    fixedValue,
                    fixedValue,
                    string.Empty,
                    string.Empty,
                    null,
                    null,
                    false,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    FindTokenInfluences(tokenName));
            }

            // Color tokens look up a definition plus their direct and derived brush bindings from
            // the registry. The definition may be null.
            ComponentLibraryTokenDefinition? definition = FindTokenDefinition(tokenName);
            ColorOverrideBinding[] directBindings = ComponentLibraryColorBindingRegistry.GetBindings(tokenName);
            DerivedColorOverrideBinding[] derivedBindings = ComponentLibraryColorBindingRegistry.GetDerivedBindings(tokenName);
            string defaultValue = definition is null ? string.Empty : GetThemeAwareDefaultReference(definition);
            // A default is kept as a reference only when it has the form of a reference token
            // value. Otherwise the reference stays empty, and the raw value is shown instead.
            string defaultReference = definition is not null && IsReferenceTokenValue(defaultValue) ? defaultValue : string.Empty;
            string currentReference = definition is not null && IsReferenceTokenValue(GetCurrentReferenceKey(definition))
                ? GetCurrentReferenceKey(definition)
                : string.Empty;
            // A token with no definition that appears in the derived map reports its base token as
            // both its default and its current reference.
            if (definition is null && GetDerivedTokenMap().TryGetValue(tokenName, out var derivedValue))
            {
                defaultReference = derivedValue.BaseTokenName;
                currentReference = derivedValue.BaseTokenName;
            }
            // The default is resolved while ignoring pending overrides, and the current value
            // prefers them. Comparing the two is what reveals an unsaved preview.
            string rawDefaultValue = ResolveColorDisplayValue(tokenName, definition, preferPending: false);
            string rawCurrentValue = ResolveColorDisplayValue(tokenName, definition, preferPending: true);
            // Values are compared ignoring case, so "#ff0000" and "#FF0000" count as equal. An
            // explicit override still marks the token as overridden even when the values match.
            bool isOverridden = !string.Equals(rawDefaultValue, rawCurrentValue, StringComparison.OrdinalIgnoreCase)
                                || HasExplicitColorOverride(tokenName);

            // Display colors fall back to null when normalization fails. Brush keys are
            // deduplicated ignoring case, so each one appears once in the influence tags.
            return new TokenPreviewSnapshot(
                tokenName,
                description,
                kind,
                rawDefaultValue,
                rawCurrentValue,
                defaultReference,
                currentReference,
                TryNormalizeColor(rawDefaultValue, out string? defaultColor) ? defaultColor : null,
                TryNormalizeColor(rawCurrentValue, out string? currentColor) ? currentColor : null,
                isOverridden,
                directBindings.Select(binding => binding.BrushKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                derivedBindings.Select(binding => binding.Binding.BrushKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                FindTokenInfluences(tokenName));
        }

        /// <summary>
        /// Shows the formatted token name and its description, followed by tags for the token kind
        /// and for its overridden-or-default status.
        /// </summary>
        private Control CreateTokenContextHeader(TokenPreviewSnapshot snapshot)
        {
            FxStackPanel panel = new()
            {
                Spacing = 4d
            };

            panel.Children.Add(new FxTextBlock
            {
                Text = ComponentLibraryDisplayKeyFormatter.Format(snapshot.TokenName),
                FontWeight = FontWeight.SemiBold
            });

            panel.Children.Add(new FxTextBlock
            {
                Text = snapshot.Description,
                TextWrapping = TextWrapping.Wrap
            });

            FxWrapPanel tagPanel = new();
            tagPanel.Children.Add(CreatePreviewTag(snapshot.Kind));
            tagPanel.Children.Add(CreatePreviewTag(snapshot.IsOverridden ? "已覆盖" : "默认值"));
            panel.Children.Add(tagPanel);
            return panel;
        }

        /// <summary>
        /// When the token is overridden, the default card is drawn in the secondary text brush
        /// while the current card stays primary.
        /// </summary>
        private Control CreateTokenComparisonSection(TokenPreviewSnapshot snapshot)
        {
            FxStackPanel panel = new()
            {
                Spacing = 6d
            };

            panel.Children.Add(CreatePreviewSubsectionLabel("变更对比"));
            panel.Children.Add(CreateComparisonCard(
                "默认",
                snapshot.DefaultValue,
                snapshot.DefaultColor,
                snapshot.DefaultReference,
                foregroundKey: snapshot.IsOverridden ? "Brush.TextSecondary" : "Brush.TextPrimary"));
            panel.Children.Add(CreateComparisonCard(
                "当前",
                snapshot.CurrentValue,
                snapshot.CurrentColor,
                snapshot.CurrentReference,
                foregroundKey: "Brush.TextPrimary"));
            return panel;
        }

        /// <summary>
        /// The direct bindings and downstream sections always appear and show placeholder text when
        /// they are empty. The derived bindings section is added only when there are derived
        /// bindings.
        /// </summary>
        private Control CreateTokenInfluenceSection(TokenPreviewSnapshot snapshot)
        {
            FxStackPanel panel = new()
            {
                Spacing = 6d
            };

            panel.Children.Add(CreatePreviewSubsectionLabel("影响范围"));
            panel.Children.Add(CreateClickableInfluenceTagWrap(snapshot.DirectBindings, "无直接绑定"));
            panel.Children.Add(CreatePreviewSubsectionLabel("下游组件"));
            panel.Children.Add(CreateClickableInfluenceTagWrap(snapshot.AffectedTokens, "未找到下游引用"));
            if (snapshot.DerivedBindings.Count > 0)
            {
                panel.Children.Add(CreatePreviewSubsectionLabel("派生绑定"));
                panel.Children.Add(CreateClickableInfluenceTagWrap(snapshot.DerivedBindings, "未找到派生绑定"));
            }

            return panel;
        }

        /// <summary>
        /// With no matching impact items, a hint to rely on the state matrix and visual regression
        /// is shown and the method returns early. Otherwise at most the first four items become
        /// cards.
        /// </summary>
        private Control CreateClientRuntimeImpactSection(TokenPreviewSnapshot snapshot)
        {
            IReadOnlyList<ClientImpactItem> impactItems = BuildClientImpactItems(snapshot.TokenName);
            FxStackPanel panel = new()
            {
                Spacing = 6d
            };

            panel.Children.Add(CreatePreviewSubsectionLabel("客户端真实影响"));
            if (impactItems.Count == 0)
            {
                panel.Children.Add(new FxTextBlock
                {
                    Text = "未匹配到明确客户端场景，请优先通过状态矩阵和视觉回归验收。",
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = Themes.Brushes["Brush.TextSecondary"]
                });
                return panel;
            }

            foreach (ClientImpactItem item in impactItems.Take(4))
            {
                panel.Children.Add(CreateClientImpactCard(item));
            }

            return panel;
        }
    }
}
