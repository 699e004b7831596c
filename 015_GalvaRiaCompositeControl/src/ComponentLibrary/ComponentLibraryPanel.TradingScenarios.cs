/*
 * Builds the static trading-scenario samples shown in the component library panel: a quote
 * toolbar, a quote table, an order ticket, a popover, a context menu, a dialog form and toasts.
 * Each sample sits in a bordered card whose padding follows the panel's density flags and whose
 * brushes are set by resource key. Small row and cell helpers build grids with fixed column
 * definitions, so header and data rows line up. The rest of the file drives refreshes: RefreshAll
 * clears the color caches, reloads token refs, rebuilds the toolbar and re-renders the current
 * workspace. Color override changes go through the shared override runtime before a refresh, and
 * RebuildRoot detaches the reusable hosts before building a new root.
 */
using System.Text.Json;
using System.Xml.Serialization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Business.Appearance;
using GalvaRia.ServiceBase;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private Control BuildQuoteToolbarPreview()
    {
        var previewTitle = "行情工具栏";

        // Padding follows the density flags: compact gives 8, comfortable gives 12, and anything
        // else gives 10. Compact is tested first, so it wins if both flags are true. Every card in
        // this file repeats this same rule.
        var border = new FxBorder
        {
            Padding = IsCompactDensity ? new Thickness(8)
                : IsComfortableDensity ? new Thickness(12)
                : new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreatePreviewSubsectionLabel(previewTitle),
                    new FxStackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new FxTextBox
                            {
                                // Shares OrderPreviewEditorWidth with the order ticket editors, so
                                // text boxes in different samples have the same width.
                                Width = OrderPreviewEditorWidth,
                                PlaceholderText = "IF / IC / IH",
                                Variant = FxTextBoxVariant.Default
                            },
                            new FxButton
                            {
                                Content = "筛选",
                                Size = GalvaRiaControlSize.Small,
                                LeadingIconKey = FigmaIconKeys.CommonSearch24
                            },
                            new FxButton
                            {
                                Content = "刷新",
                                Size = GalvaRiaControlSize.Small,
                                LeadingIconKey = FigmaIconKeys.CommonRefresh24
                            }
                        }
                    }
                }
            }
        };
        // The background and border brushes are set by key after the card is built. Every card in
        // this file uses these same two keys.
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// The header and the three data rows all use the layout "72,*,72,72": three fixed 72-unit
    /// columns, with the second (price) column taking the leftover width. Because of this, cells
    /// line up vertically even though each row is a separate grid.
    /// </summary>
    private Control BuildQuoteTablePreview()
    {
        var previewTitle = "行情表格";

        var border = new FxBorder
        {
            Padding = IsCompactDensity ? new Thickness(8)
                : IsComfortableDensity ? new Thickness(12)
                : new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreatePreviewSubsectionLabel(previewTitle),
                    CreateQuoteTableHeader(),
                    CreateQuoteTableRow("IF2506", "3862.4", "+18.6", "Brush.DataRise"),
                    CreateQuoteTableRow("IC2506", "5812.0", "-9.4", "Brush.DataFall"),
                    CreateQuoteTableRow("IH2506", "4216.8", "+2.8", "Brush.DataRise")
                }
            }
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// The column definition string must stay identical to the one in CreateQuoteTableRow, or
    /// header cells will drift from the data cells below them.
    /// </summary>
    private Control CreateQuoteTableHeader()
    {
        var header = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("72,*,72,72"),
            ColumnSpacing = 8
        };

        AddQuoteTableHeaderCell(header, "合约", 0);
        AddQuoteTableHeaderCell(header, "最新", 1);
        AddQuoteTableHeaderCell(header, "涨跌", 2);
        AddQuoteTableHeaderCell(header, "手数", 3);
        return header;
    }

    /// <summary>
    /// The foreground is looked up once from Themes.Brushes at creation time. Data cells differ:
    /// they set their foreground through SetForegroundKey.
    /// </summary>
    private void AddQuoteTableHeaderCell(Grid header, string text, int column)
    {
        var cell = new FxTextBlock
        {
            Text = text,
            Foreground = Themes.Brushes["Brush.TextSecondary"],
            VerticalAlignment = VerticalAlignment.Center
        };
        cell.SetFontSizeKey(FontKeys.Smaller);

        // The column index must be in the range 0–3 to match the four column definitions. Grid
        // clamps an index that is too large to the last column, so cells would stack on top of
        // each other.
        Grid.SetColumn(cell, column);
        header.Children.Add(cell);
    }

    /// <summary>
    /// accentKey colors only the change column, for example DataRise for "+18.6" and DataFall for
    /// "-9.4". The lot column always shows "128" in secondary text for every row.
    /// </summary>
    private Control CreateQuoteTableRow(string contract, string lastPrice, string change, string accentKey)
    {
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("72,*,72,72"),
            ColumnSpacing = 8
        };

        AddQuoteTableCell(row, contract, 0, "Brush.TextPrimary");
        AddQuoteTableCell(row, lastPrice, 1, "Brush.TextPrimary");
        AddQuoteTableCell(row, change, 2, accentKey);
        AddQuoteTableCell(row, "128", 3, "Brush.TextSecondary");
        return row;
    }

    private void AddQuoteTableCell(Grid row, string text, int column, string foregroundKey)
    {
        // Cells use character ellipsis, so a value too long for its fixed 72-unit column is cut
        // off with "…" instead of overflowing into the next column.
        var cell = new FxTextBlock
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        cell.SetForegroundKey(foregroundKey);
        cell.SetFontSizeKey(FontKeys.Smaller);

        Grid.SetColumn(cell, column);
        row.Children.Add(cell);
    }

    /// <summary>
    /// Each labeled row puts its editor in the second column of CreateOrderPreviewRow's "56,*"
    /// grid. The buy and sell buttons sit in a horizontal stack under the rows.
    /// </summary>
    private Control BuildOrderTicketPreview()
    {
        var previewTitle = "下单片段";

        var border = new FxBorder
        {
            Padding = IsCompactDensity ? new Thickness(8)
                : IsComfortableDensity ? new Thickness(12)
                : new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreatePreviewSubsectionLabel(previewTitle),
                    CreateOrderPreviewRow("合约", new FxTextBox { Width = OrderPreviewEditorWidth, Text = "IF2506" }),
                    CreateOrderPreviewRow("价格", CreateOrderNumericBox(3862.4m, 0.2m, "0.0")),
                    CreateOrderPreviewRow("手数", CreateOrderNumericBox(1m, 1m, "0")),
                    new FxStackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Children =
                        {
                            new FxButton
                            {
                                Content = "买入",
                                Variant = GalvaRiaButtonVariant.Primary,
                                Size = GalvaRiaControlSize.Small
                            },
                            new FxButton
                            {
                                Content = "卖出",
                                Variant = GalvaRiaButtonVariant.Danger,
                                Size = GalvaRiaControlSize.Small
                            }
                        }
                    }
                }
            }
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// The value is kept between 0 and OrderNumericPreviewMaxValue and steps by increment. For
    /// example, the price box starts at 3862.4, one step up gives 3862.6, and "0.0" shows one
    /// decimal place. The lots box steps by 1 and shows whole numbers with "0".
    /// </summary>
    private static FxNumericUpDown CreateOrderNumericBox(decimal value, decimal increment, string formatString)
    {
        return new FxNumericUpDown
        {
            Width = OrderPreviewEditorWidth,
            Value = value,
            Increment = increment,
            Minimum = 0,
            Maximum = OrderNumericPreviewMaxValue,
            FormatString = formatString,
        };
    }

    /// <summary>
    /// The overlay card is placed inside a popover surface of ScenarioPreviewSurfaceWidth, and the
    /// surface is then wrapped in the shared scenario card.
    /// </summary>
    private Control BuildOrderPopoverPreview()
    {
        var previewTitle = "Popover";

        return CreateScenarioPreviewBlock(
            previewTitle,
            new GalvaRiaPopoverSurface
            {
                Width = ScenarioPreviewSurfaceWidth,
                SurfaceContent = new GalvaRiaOverlayCard
                {
                    HeaderText = "价格提示",
                    Tone = GalvaRiaOverlayTone.Warning,
                    BodyContent = new FxStackPanel
                    {
                        Spacing = 6,
                        Children =
                        {
                            CreateOrderSummaryRow("买卖盘", "Bid 3862.2 / Ask 3862.4"),
                            CreateOrderSummaryRow("风控线", "3860.0 - 3880.0"),
                            CreateOrderSummaryRow("最小变动", "0.2")
                        }
                    }
                }
            });
    }

    private Control BuildContextMenuPreview()
    {
        // Items are added in display order: two plain items, a separator, a selected item showing
        // a leading check mark, and an item with a submenu arrow.
        var previewSurface = new FxContextMenuSurface(FxContextMenuVariant.Default);
        previewSurface.ItemsPanel.Children.Add(CreateContextMenuPreviewItem("改价", FigmaIconKeys.CommonEdit24));
        previewSurface.ItemsPanel.Children.Add(CreateContextMenuPreviewItem("撤单", FigmaIconKeys.CommonDelete24));
        previewSurface.ItemsPanel.Children.Add(new FxContextMenuSeparator());
        previewSurface.ItemsPanel.Children.Add(CreateContextMenuPreviewItem("设置预警", FigmaIconKeys.CommonStar24, isSelected: true));
        previewSurface.ItemsPanel.Children.Add(CreateContextMenuPreviewItem("更多操作", FigmaIconKeys.CommonMenu24, hasSubmenu: true));

        return CreateScenarioPreviewBlock("右键菜单", previewSurface);
    }

    /// <summary>
    /// CheckPlacement is Leading only when isSelected is true, so only the selected item reserves
    /// and shows a check slot. IsHitTestVisible is false, so pointer input passes through these
    /// sample items.
    /// </summary>
    private static FxContextMenuItem CreateContextMenuPreviewItem(string text, string iconKey, bool isSelected = false, bool hasSubmenu = false)
    {
        return new FxContextMenuItem(FxContextMenuVariant.Default)
        {
            Text = text,
            LeadingIconKey = iconKey,
            CheckPlacement = isSelected
                ? FxContextMenuCheckPlacement.Leading
                : FxContextMenuCheckPlacement.None,
            IsSelected = isSelected,
            HasSubmenu = hasSubmenu,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// The summary rows form the card body and the right-aligned button stack forms its footer. The
    /// Error tone goes to the overlay card as is.
    /// </summary>
    private Control BuildDialogFormPreview()
    {
        var summaryContent = new FxStackPanel
        {
            Spacing = 8,
            Children =
            {
                CreateOrderSummaryRow("合约", "IF2506"),
                CreateOrderSummaryRow("方向", "买入开仓"),
                CreateOrderSummaryRow("价格", "3862.4"),
                CreateOrderSummaryRow("预估保证金", "46,348.80")
            }
        };

        var footerContent = new FxStackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children =
            {
                new FxButton
                {
                    Content = "取消",
                    Variant = GalvaRiaButtonVariant.Secondary,
                    Size = GalvaRiaControlSize.Small
                },
                new FxButton
                {
                    Content = "确认",
                    Variant = GalvaRiaButtonVariant.Primary,
                    Size = GalvaRiaControlSize.Small
                }
            }
        };

        return CreateScenarioPreviewBlock(
            "弹窗表单",
            new GalvaRiaOverlayCard
            {
                HeaderText = "风控确认",
                Tone = GalvaRiaOverlayTone.Error,
                BodyContent = summaryContent,
                FooterContent = footerContent
            });
    }

    /// <summary>
    /// Three toasts are stacked with 6 units of spacing, one each for the Success, Warning and
    /// Error kinds.
    /// </summary>
    private Control BuildToastScenarioPreview()
    {
        return CreateScenarioPreviewBlock(
            "Toast",
            new FxStackPanel
            {
                Spacing = 6,
                Children =
                {
                    new GalvaRiaToast
                    {
                        Kind = GalvaRiaToastKind.Success,
                        Text = "委托已提交"
                    },
                    new GalvaRiaToast
                    {
                        Kind = GalvaRiaToastKind.Warning,
                        Text = "风险度接近上限"
                    },
                    new GalvaRiaToast
                    {
                        Kind = GalvaRiaToastKind.Error,
                        Text = "可用资金不足"
                    }
                }
            });
    }

    /// <summary>
    /// Builds the same card as the inline borders in the toolbar, table and ticket previews: the
    /// same padding rule, thickness, corner radius and brush keys. The title label goes above the
    /// given content.
    /// </summary>
    private Control CreateScenarioPreviewBlock(string title, Control content)
    {
        var border = new FxBorder
        {
            Padding = IsCompactDensity ? new Thickness(8) : IsComfortableDensity ? new Thickness(12) : new Thickness(10),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Child = new FxStackPanel
            {
                Spacing = 8,
                Children =
                {
                    CreatePreviewSubsectionLabel(title),
                    content
                }
            }
        };
        border.SetBackgroundKey("Brush.SurfaceSecondary");
        border.SetBorderBrushKey("Brush.Border04");
        return border;
    }

    /// <summary>
    /// Makes a two-cell grid whose widths come from OrderSummaryColumnDefinitions. The label stays
    /// in column 0, because Grid.Column defaults to 0, and the value goes in column 1.
    /// </summary>
    private Control CreateOrderSummaryRow(string label, string value)
    {
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(OrderSummaryColumnDefinitions),
            ColumnSpacing = 8
        };

        var labelBlock = new FxTextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelBlock.SetForegroundKey("Brush.TextSecondary");
        labelBlock.SetFontSizeKey(FontKeys.Smaller);

        row.Children.Add(labelBlock);

        // Only the value is trimmed with an ellipsis. The label is left untrimmed.
        var valueBlock = new FxTextBlock
        {
            Text = value,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        valueBlock.SetForegroundKey("Brush.TextPrimary");
        valueBlock.SetFontSizeKey(FontKeys.Smaller);

        Grid.SetColumn(valueBlock, 1);
        row.Children.Add(valueBlock);

        return row;
    }

    /// <summary>
    /// The editor is added as a child of the new grid, so it must not already have a parent. The
    /// label takes a fixed 56-unit column and the editor fills the rest.
    /// </summary>
    private Control CreateOrderPreviewRow(string label, Control editor)
    {
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("56,*"),
            ColumnSpacing = 8
        };

        var labelBlock = new FxTextBlock
        {
            Text = label,
            VerticalAlignment = VerticalAlignment.Center
        };
        labelBlock.SetForegroundKey("Brush.TextSecondary");
        labelBlock.SetFontSizeKey(FontKeys.Smaller);
        row.Children.Add(labelBlock);

        Grid.SetColumn(editor, 1);
        row.Children.Add(editor);

        return row;
    }

    /// <summary>
    /// The Medium weight sets this title apart from the regular-weight secondary-text labels inside
    /// each card.
    /// </summary>
    private Control CreatePreviewSubsectionLabel(string text)
    {
        var label = new FxTextBlock
        {
            Text = text,
            FontWeight = global::Avalonia.Media.FontWeight.Medium,
        };
        label.SetForegroundKey("Brush.TextSecondary");
        label.SetFontSizeKey(FontKeys.Smaller);
        return label;
    }

    /// <summary>
    /// The color caches are cleared before the token refs reload, so no color resolved under the
    /// old settings is reused. forceRebuild makes the current workspace rebuild instead of keeping
    /// its existing content.
    /// </summary>
    private void RefreshAll()
    {
        ClearColorResolutionCache();
        LoadSemanticTokenRefs();
        _toolbarHost.Content = BuildToolbar();
        UpdateWorkspaceNavigationSelection();
        RefreshCurrentContentTab(forceRebuild: true);
    }

    /// <summary>
    /// Empties every cached tab and preview host, drops the references to the icon search box, icon
    /// panel and basic component tab control, and clears the refresher lists. This forces the next
    /// render to rebuild these controls and stops refreshers bound to discarded editors from being
    /// called.
    /// </summary>
    private void ClearWorkspaceContentCache()
    {
        _rawEditorTabHost.Content = null;
        _semanticEditorTabHost.Content = null;
        _businessEditorTabHost.Content = null;
        _appearanceEditorTabHost.Content = null;
        _layoutEditorTabHost.Content = null;
        _typographyEditorTabHost.Content = null;
        _iconsPreviewHost.Content = null;
        _basicPreviewHost.Content = null;
        _commonPreviewHost.Content = null;
        _governanceWorkbenchHost.Content = null;
        _iconSearchBox = null;
        _iconPanel = null;
        _basicComponentTabControl = null;
        _basicComponentTabHosts.Clear();
        _editorTabRefreshers.Clear();
        _tokenDependencyRefreshers.Clear();
    }

    /// <summary>
    /// Both the resolved-color cache and the cache of resource lookups that missed are cleared
    /// together, so a key that missed before is looked up again.
    /// </summary>
    private void ClearColorResolutionCache()
    {
        _resolveCache.Clear();
        _resourceMissCache.Clear();
    }

    /// <summary>
    /// Stopping and then starting restarts the timer's interval. Repeated calls within one interval
    /// push the tick back, so a burst of changes leads to a single refresh after the last call.
    /// </summary>
    private void SchedulePreviewRefresh()
    {
        _previewRefreshTimer.Stop();
        _previewRefreshTimer.Start();
    }

    /// <summary>
    /// Overrides are applied through the runtime, and the persist timer is stopped so an earlier
    /// scheduled tick does not fire afterwards. Only the preview rail is refreshed here, not the
    /// whole workspace.
    /// </summary>
    private void ApplyColorOverridesPreview(IEnumerable<(string ColorKey, string HexColor, string SourceTab)> overrides)
    {
        _previewOverrideRuntime.ApplyPreviewOverrides(overrides);
        _colorPersistTimer.Stop();
        RefreshPreviewRail();
    }

    private void DiscardPendingColorOverrides(IEnumerable<string> colorKeys)
    {
        _previewOverrideRuntime.DiscardPendingOverrides(colorKeys);
    }

    private void FlushPendingColorOverrides()
    {
        _previewOverrideRuntime.FlushPendingOverrides();
    }

    /// <summary>
    /// Pending overrides are flushed before the full refresh, so the rebuilt views read the flushed
    /// values.
    /// </summary>
    private void SaveRuntimePreviewOverrides()
    {
        FlushPendingColorOverrides();
        RefreshAll();
    }

    /// <summary>
    /// Returns early when nothing is pending, which skips both the settings copy and the full
    /// refresh.
    /// </summary>
    private void DiscardRuntimePreviewOverrides()
    {
        if (!_previewOverrideRuntime.HasPendingOverrides)
        {
            return;
        }

        // Pending overrides are restored from a copy of the current appearance settings, and then
        // everything is refreshed so the previews drop the discarded colors.
        var snapshot = _appearanceSettingsManager.GetSettingsCopy();
        _previewOverrideRuntime.RestorePendingOverrides(snapshot);
        RefreshAll();
    }

    private void RefreshCurrentContentTab(bool forceRebuild = false)
    {
        // The using declaration disposes the measurement when the method ends, so the timing
        // covers both the workspace refresh and the preview rail refresh.
        using var _perf = ComponentLibraryPerformanceProfiler.Measure($"RefreshWorkspace[index={_workspaceIndex}]");
        RefreshWorkspace(forceRebuild);
        RefreshPreviewRail();
    }

    /// <summary>
    /// An Avalonia control can have only one parent. The four reusable hosts are therefore detached
    /// from the old tree before BuildRoot inserts them into the new one. Child is set to null
    /// first, so the old tree is released before the new one is built.
    /// </summary>
    private void RebuildRoot()
    {
        DetachReusableHost(_navigationHost);
        DetachReusableHost(_toolbarHost);
        DetachReusableHost(_contentHost);
        DetachReusableHost(_previewRailHost);
        Child = null;
        Child = BuildRoot();
    }

    /// <summary>
    /// Tries three cases in order. A Panel parent removes the host from its children. A
    /// ContentControl parent whose Content is this host has its content cleared. Otherwise, a Panel
    /// visual parent removes the host. If none of these match, the host is left as it is.
    /// </summary>
    private static void DetachReusableHost(Control host)
    {
        if (host.Parent is Panel panel)
        {
            panel.Children.Remove(host);
            return;
        }

        if (host.Parent is ContentControl contentControl && ReferenceEquals(contentControl.Content, host))
        {
            contentControl.Content = null;
            return;
        }

        if (host.GetVisualParent() is Panel attachedPanel)
        {
            attachedPanel.Children.Remove(host);
        }
    }
}
