/*
 * Builds the token table rows and the top toolbar of the component library panel. Token rows pick
 * up the preview selection when none exists yet, highlight themselves when their token is the
 * selected one, and register their restyle routine as an editor tab refresher. A left click on a
 * row goes through SelectPreviewToken, which updates the shared selection fields and refreshes the
 * current tab and the preview rail. The toolbar sets out theme, history, import/export, restore,
 * status chips and a more-button in one grid. Its chips come from a settings copy, publish
 * diagnostics and the newest release record for the current theme. PublishCurrentThemeRelease
 * flushes pending color work, records a release snapshot and commits a history entry.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Encodings.Web;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Lays out one color token row: swatch in column 0, key in 1, description in 2, an optional
    /// reference column, then value and operation. With the reference column hidden, value lands in
    /// column 3 and operation in 4; otherwise they land in 4 and 5.
    /// </summary>
    private Grid CreateTokenRow(
        string tokenName,
        string description,
        Control swatchControl,
        Control? referenceControl,
        Control valueControl,
        Control? operationControl)
    {
        // The first row built while nothing is selected becomes the preview subject, so the
        // preview rail has a token before any click.
        if (string.IsNullOrWhiteSpace(_selectedPreviewTokenName))
        {
            _selectedPreviewTokenName = tokenName;
            _selectedPreviewTokenDescription = description;
        }

        // The flag is read once, so the column definitions and the column indices used below
        // always agree within this row.
        bool hideReferenceColumn = _hideTokenReferenceColumn;
        var columnDefinitions = hideReferenceColumn
            ? NoReferenceTokenTableColumnDefinitions
            : TokenTableColumnDefinitions;
        // Minimum height follows density: 34 when compact, 40 when comfortable, otherwise 38.
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(columnDefinitions),
            ColumnSpacing = 8,
            MinHeight = IsCompactDensity ? 34 : IsComfortableDensity ? 40 : 38,
            Margin = new Thickness(0, 1)
        };
        PrepareTokenTableCell(swatchControl);
        row.Children.Add(swatchControl);

        var keyText = new FxTextBlock
        {
            Text = ComponentLibraryDisplayKeyFormatter.Format(tokenName),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.Medium
        };
        keyText.SetForegroundKey("Brush.TextPrimary");
        // The key cell copies the raw token name, not the formatted display text. Its handler
        // marks the press handled, so under Avalonia routing the row's own handler below does not
        // run and a click on the key copies without selecting.
        EnableKeyCopy(keyText, tokenName);
        Grid.SetColumn(keyText, 1);
        row.Children.Add(keyText);

        var descriptionText = new FxTextBlock
        {
            Text = description,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descriptionText.SetForegroundKey("Brush.TextTertiary");
        descriptionText.SetFontSizeKey(FontKeys.Smaller);
        ToolTip.SetTip(descriptionText, description);
        Grid.SetColumn(descriptionText, 2);
        row.Children.Add(descriptionText);

        if (!hideReferenceColumn)
        {
            // A missing reference control is replaced by a "-" placeholder, so the reference
            // column is never empty.
            var referenceCell = referenceControl ?? CreateEmptyTokenTableCell();
            PrepareTokenTableCell(referenceCell);
            Grid.SetColumn(referenceCell, 3);
            row.Children.Add(referenceCell);
        }

        var valueColumn = hideReferenceColumn ? 3 : 4;
        var operationColumn = hideReferenceColumn ? 4 : 5;

        PrepareTokenTableCell(valueControl);
        Grid.SetColumn(valueControl, valueColumn);
        row.Children.Add(valueControl);

        var operationCell = operationControl ?? CreateEmptyTokenTableCell();
        PrepareTokenTableCell(operationCell);
        Grid.SetColumn(operationCell, operationColumn);
        row.Children.Add(operationCell);

        void UpdateSelectionStyle()
        {
            // Names are compared case-insensitively, so a stored selection differing only in
            // letter case still highlights this row.
            bool isSelected = string.Equals(_selectedPreviewTokenName, tokenName, StringComparison.OrdinalIgnoreCase);
            row.Background = isSelected ? Themes.Brushes["Brush.SurfaceActive"] : null;
            row.BorderBrush = isSelected ? Themes.Brushes["Brush.FocusRing"] : Themes.Brushes["Brush.Border04"];
            // A selected row gets a full one-pixel focus-ring border; other rows show only a
            // bottom divider.
            row.BorderThickness = isSelected ? new Thickness(1) : new Thickness(0, 0, 0, 1);
        }

        UpdateSelectionStyle();
        row.PointerPressed += (_, e) =>
        {
            // Only the left button selects; other buttons leave the event unhandled.
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            SelectPreviewToken(tokenName, description);
            e.Handled = true;
        };

        // Registered with the editor tab so the row can restyle itself when the tab refreshes, for
        // example after another row becomes selected.
        RegisterEditorTabRefresher(UpdateSelectionStyle);
        return row;
    }

    private static void PrepareTokenTableCell(Control cell)
    {
        cell.VerticalAlignment = VerticalAlignment.Center;
    }

    private Control CreateEmptyTokenTableCell()
    {
        var emptyCell = new FxTextBlock { Text = "-", VerticalAlignment = VerticalAlignment.Center };
        emptyCell.SetForegroundKey("Brush.TextTertiary");
        emptyCell.SetFontSizeKey(FontKeys.Smaller);
        return emptyCell;
    }

    /// <summary>
    /// Metric rows have four columns (key, description, value, operation) and no swatch or
    /// reference. A positive minHeight overrides the density-based default of 34, 40 or 38.
    /// </summary>
    private Grid CreateMetricTokenRow(string tokenName, string description, Control valueControl, Control? operationControl, double minHeight = 0)
    {
        if (string.IsNullOrWhiteSpace(_selectedPreviewTokenName))
        {
            _selectedPreviewTokenName = tokenName;
            _selectedPreviewTokenDescription = description;
        }

        var rowMinHeight = minHeight > 0 ? minHeight : IsCompactDensity ? 34 : IsComfortableDensity ? 40 : 38;
        var row = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(MetricTableColumnDefinitions),
            ColumnSpacing = 8,
            MinHeight = rowMinHeight,
            Margin = new Thickness(0, 1)
        };
        var keyText = new FxTextBlock
        {
            Text = ComponentLibraryDisplayKeyFormatter.Format(tokenName),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = FontWeight.Medium
        };
        keyText.SetForegroundKey("Brush.TextPrimary");
        EnableKeyCopy(keyText, tokenName);
        row.Children.Add(keyText);

        var descriptionText = new FxTextBlock
        {
            Text = description,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        descriptionText.SetForegroundKey("Brush.TextTertiary");
        descriptionText.SetFontSizeKey(FontKeys.Smaller);
        ToolTip.SetTip(descriptionText, description);
        Grid.SetColumn(descriptionText, 1);
        row.Children.Add(descriptionText);

        PrepareTokenTableCell(valueControl);
        Grid.SetColumn(valueControl, 2);
        row.Children.Add(valueControl);

        // Unlike color rows, a missing operation becomes an invisible control rather than a "-"
        // placeholder, so that cell stays blank.
        var operationCell = operationControl ?? new Control { IsVisible = false };
        PrepareTokenTableCell(operationCell);
        Grid.SetColumn(operationCell, 3);
        row.Children.Add(operationCell);

        void UpdateSelectionStyle()
        {
            bool isSelected = string.Equals(_selectedPreviewTokenName, tokenName, StringComparison.OrdinalIgnoreCase);
            row.Background = isSelected ? Themes.Brushes["Brush.SurfaceActive"] : null;
            row.BorderBrush = isSelected ? Themes.Brushes["Brush.FocusRing"] : Themes.Brushes["Brush.Border04"];
            row.BorderThickness = isSelected ? new Thickness(1) : new Thickness(0, 0, 0, 1);
        }

        UpdateSelectionStyle();
        row.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed) return;
            SelectPreviewToken(tokenName, description);
            e.Handled = true;
        };

        RegisterEditorTabRefresher(UpdateSelectionStyle);
        return row;
    }

    private static Control CreateTokenActionGroup(params Control[] actions)
    {
        var group = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        foreach (var action in actions)
        {
            group.Children.Add(action);
        }

        return group;
    }

    /// <summary>
    /// Returns without refreshing when the name (case-insensitive) and the description (ordinal)
    /// both match the current selection. A repeated click on the same row therefore costs nothing,
    /// while the same name with a different description still triggers a refresh.
    /// </summary>
    private void SelectPreviewToken(string tokenName, string description)
    {
        if (string.Equals(_selectedPreviewTokenName, tokenName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(_selectedPreviewTokenDescription, description, StringComparison.Ordinal))
        {
            return;
        }

        _selectedPreviewTokenName = tokenName;
        _selectedPreviewTokenDescription = description;
        RefreshCurrentEditorTab();
        RefreshPreviewRail();
    }

    private void EnableKeyCopy(Control control, string key)
    {
        // Blank or whitespace keys get no tooltip, hand cursor or copy handler.
        if (string.IsNullOrWhiteSpace(key)) return;

        ToolTip.SetTip(control, key);
        control.Cursor = new Cursor(StandardCursorType.Hand);
        control.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed) return;
            CopyTextToClipboard(key);
            e.Handled = true;
        };
    }

    private void CopyTextToClipboard(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        // The clipboard task is started and discarded; the caller does not wait for the copy to
        // finish.
        _ = CopyTextToClipboardAsync(text);
    }

    private async System.Threading.Tasks.Task CopyTextToClipboardAsync(string text)
    {
        try
        {
            // When the control has no top level, nothing is copied. Any exception from the
            // clipboard is caught and ignored, so a failed copy has no visible effect.
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
            {
                await clipboard.SetTextAsync(text);
            }
        }
        catch (Exception)
        {
        }
    }

    private static FxButton CreateActionButton(string text)
    {
        return new FxButton
        {
            Content = text,
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 52,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    private Control BuildToolbar()
    {
        // Ten columns: label 0, theme selector 1, separator 2, undo/redo 3, separator 4,
        // import/export 5, a star-width spacer 6, then restore 7, status 8 and more 9. The spacer
        // pushes the last three to the right edge.
        var gridContainer = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*,Auto,Auto,Auto"),
            ColumnSpacing = IsCompactDensity ? 6 : 8,
            VerticalAlignment = VerticalAlignment.Center
        };
        gridContainer.Children.Add(CreateToolbarLabel("主题"));
        var themeSelector = BuildThemeSelector();
        Grid.SetColumn(themeSelector, 1);
        gridContainer.Children.Add(themeSelector);

        var separator = CreateToolbarSeparator();
        Grid.SetColumn(separator, 2);
        gridContainer.Children.Add(separator);

        var undoButton = new FxButton
        {
            Content = "撤销",
            LeadingIconKey = FigmaIconKeys.CommonArrowLeft24,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            IsEnabled = _undoStack.Count > 0
        };
        ToolTip.SetTip(undoButton, "撤销上一次 token 变更");
        undoButton.Click += (_, _) => UndoWorkbenchChange();

        var redoButton = new FxButton
        {
            Content = "重做",
            LeadingIconKey = FigmaIconKeys.CommonArrowRight24,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            IsEnabled = _redoStack.Count > 0
        };
        ToolTip.SetTip(redoButton, "重做刚撤销的 token 变更");
        redoButton.Click += (_, _) => RedoWorkbenchChange();

        var historyGroup = CreateToolbarGroup(undoButton, redoButton);
        Grid.SetColumn(historyGroup, 3);
        gridContainer.Children.Add(historyGroup);

        var historySeparator = CreateToolbarSeparator();
        Grid.SetColumn(historySeparator, 4);
        gridContainer.Children.Add(historySeparator);

        var importButton = new FxButton
        {
            Content = "导入",
            LeadingIconKey = FigmaIconKeys.CommonDownload24,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(importButton, "导入 Token 预设");
        importButton.Click += async (_, _) => await ImportTokenPresetAsync();

        var exportButton = new FxButton
        {
            Content = "导出",
            LeadingIconKey = FigmaIconKeys.CommonArrowUp12,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(exportButton, "导出当前 Token 预设");
        exportButton.Click += async (_, _) => await ExportTokenPresetAsync();

        var exportGroup = CreateToolbarGroup(importButton, exportButton);
        Grid.SetColumn(exportGroup, 5);
        gridContainer.Children.Add(exportGroup);

        var restoreButton = new FxButton
        {
            Content = "一键恢复",
            LeadingIconKey = FigmaIconKeys.CommonRefresh24,
            Variant = GalvaRiaButtonVariant.Ghost,
            Size = GalvaRiaControlSize.Small,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        ToolTip.SetTip(restoreButton, "恢复当前主题下的组件库默认值");
        restoreButton.Click += (_, _) => RestoreCurrentThemeDefaults();
        Grid.SetColumn(restoreButton, 7);
        gridContainer.Children.Add(restoreButton);

        var statusBar = BuildWorkbenchStatusBar();
        Grid.SetColumn(statusBar, 8);
        gridContainer.Children.Add(statusBar);

        var moreButton = BuildMoreToolbarButton();
        Grid.SetColumn(moreButton, 9);
        gridContainer.Children.Add(moreButton);
        // Chrome padding follows density: 6 compact, 10 comfortable, otherwise 8.
        var toolbarBorder = CreateChrome(gridContainer, IsCompactDensity ? 6 : IsComfortableDensity ? 10 : 8);
        toolbarBorder.HorizontalAlignment = HorizontalAlignment.Stretch;
        return toolbarBorder;
    }

    private static Border CreateToolbarSeparator()
    {
        return new Border
        {
            Width = 1,
            Margin = new Thickness(2, 4),
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Themes.Brushes["Brush.Border04"]
        };
    }

    private FxStackPanel CreateToolbarGroup(params Control[] controls)
    {
        var group = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        foreach (var control in controls)
        {
            group.Children.Add(control);
        }

        return group;
    }

    private Control BuildWorkbenchStatusBar()
    {
        // The total sums the three counts and adds one when the font changed. For example, 2 color
        // overrides, 1 reference override, 3 metric or font-size overrides and a changed font give
        // 7.
        var (pendingColorCount, pendingOverrideCount, metricOverrideCount, fontChanged) = GetCurrentChangeCounts();
        var totalChanges = pendingColorCount + pendingOverrideCount + metricOverrideCount + (fontChanged ? 1 : 0);
        var statusGroup = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        // The first chip shows how many unsaved preview color overrides are pending; with none it
        // shows the live-link text.
        statusGroup.Children.Add(CreateToolbarStatusChip(_pendingColorOverrides.Count > 0 ? $"预览 {_pendingColorOverrides.Count}" : "实时联动"));
        statusGroup.Children.Add(CreateToolbarStatusChip(GetCurrentThemeReleaseStateText()));
        statusGroup.Children.Add(CreateToolbarStatusChip($"变更 {totalChanges}"));
        statusGroup.Children.Add(CreateToolbarStatusChip(BuildValidationSummaryText()));
        return statusGroup;
    }

    private Control CreateToolbarStatusChip(string text)
    {
        var chip = new FxBorder
        {
            Padding = new Thickness(6, 3),
            Margin = new Thickness(0, 0, 4, 0),
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new FxTextBlock
            {
                Text = text,
                Foreground = Themes.Brushes["Brush.TextPrimary"],
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        chip.SetBackgroundKey("Brush.SurfaceSecondary");
        chip.SetBorderBrushKey("Brush.Border04");
        return chip;
    }

    private (int PendingColorCount, int PendingOverrideCount, int MetricOverrideCount, bool FontChanged) GetCurrentChangeCounts()
    {
        // Reads a copy of the settings and only the current theme's entries; a theme with no entry
        // counts as 0.
        var settings = _appearanceSettingsManager.GetSettingsCopy();
        settings.ThemeColorTokenOverrides.TryGetValue(settings.ThemeId, out var themeOverrides);
        settings.ThemeSemanticTokenRefOverrides.TryGetValue(settings.ThemeId, out var referenceOverrides);
        // The font counts as changed when the family differs exactly from this fixed font stack,
        // when the scale is more than 0.0001 away from 1.0, or when any font family token override
        // exists.
        var fontChanged = !string.Equals(settings.FontFamily, "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif", StringComparison.Ordinal)
            || Math.Abs(settings.FontScale - 1.0) > 0.0001
            || settings.FontFamilyTokenOverrides.Count > 0;
        // The metric figure adds the metric token overrides and the font size overrides together.
        return (themeOverrides?.Count ?? 0, referenceOverrides?.Count ?? 0, settings.MetricTokenOverrides.Count + settings.FontSizeOverrides.Count, fontChanged);
    }

    private string BuildValidationSummaryText()
    {
        var diagnostics = GetCurrentPublishDiagnostics();
        // With no diagnostics, the chip shows the prompt text rather than a pass.
        if (diagnostics.Count == 0)
        {
            return "待选中检查";
        }

        var riskCount = diagnostics.Count(IsRiskDiagnostic);
        var warningCount = diagnostics.Count(IsWarningDiagnostic);
        // Risks take precedence over warnings: 1 risk and 5 warnings shows the risk count of 1.
        if (riskCount > 0)
        {
            return $"风险 {riskCount}";
        }

        if (warningCount > 0)
        {
            return $"警告 {warningCount}";
        }

        return "检查通过";
    }

    private string GetCurrentThemeReleaseStateText()
    {
        var release = GetLatestThemeRelease();
        // Pending preview overrides take priority over every other state and are checked before
        // any counting.
        if (_pendingColorOverrides.Count > 0)
        {
            return "预览待确认";
        }

        var (pendingColorCount, pendingOverrideCount, metricOverrideCount, fontChanged) = GetCurrentChangeCounts();
        var totalChanges = pendingColorCount + pendingOverrideCount + metricOverrideCount + (fontChanged ? 1 : 0);

        // With no release for this theme, the state depends only on whether the total change count
        // is zero.
        if (release is null)
        {
            return totalChanges == 0 ? "默认未发布" : "草稿未发布";
        }

        // With a release, the current snapshot and the release snapshot are fingerprinted and
        // compared ordinally. Any difference reads as an unpublished draft, even when the change
        // count is zero.
        var currentFingerprint = CreateSnapshotFingerprint(CaptureWorkbenchSnapshot());
        var releaseFingerprint = CreateSnapshotFingerprint(release.Snapshot);
        return string.Equals(currentFingerprint, releaseFingerprint, StringComparison.Ordinal)
            ? "已发布"
            : "草稿未发布";
    }

    private ThemeReleaseRecord? GetLatestThemeRelease()
    {
        // Picks the newest record by CreatedAt whose theme id matches case-insensitively, or null
        // when there is none.
        var themeId = ThemeManager.Current.CurrentThemeId;
        return _themeReleaseRecords
            .Where(release => string.Equals(release.ThemeId, themeId, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(release => release.CreatedAt)
            .FirstOrDefault();
    }

    private void PublishCurrentThemeRelease(int totalChanges, int riskCount, int warningCount, int impactCount)
    {
        // Does nothing while the editor is refreshing.
        if (_isRefreshingEditor)
        {
            return;
        }

        // Captured before flushing, so the history entry holds the pre-publish state, including
        // the pending color overrides.
        var previousSnapshot = CaptureWorkbenchSnapshot();
        // The timer is stopped before the manual flush, so the pending overrides are written here
        // rather than on a later tick.
        _colorPersistTimer.Stop();
        FlushPendingColorOverrides();
        ClearColorResolutionCache();
        ReapplyConfiguredReferenceTokenOverrides();
        var releaseSnapshot = CaptureWorkbenchSnapshot();
        var createdAt = DateTime.Now;
        var themeId = ThemeManager.Current.CurrentThemeId;
        var themeName = GetThemeDisplayName(themeId, themeId);
        // The change count adds the pending color overrides counted before the flush: 4 changes
        // plus 2 pending overrides are recorded as 6.
        _themeReleaseRecords.Add(new ThemeReleaseRecord(
            $"R{createdAt:yyyyMMddHHmmss}",
            themeName + " 主题发布",
            themeId,
            createdAt,
            totalChanges + previousSnapshot.PendingColorOverrides.Count,
            riskCount,
            warningCount,
            impactCount,
            releaseSnapshot));
        // Records for this theme are trimmed only after the new one is added.
        TrimThemeReleaseRecords(themeId);
        // The history entry uses the pre-publish snapshot, so undo can return to the state before
        // this publish; RefreshAll then rebuilds the panel.
        CommitWorkbenchHistory("发布当前主题", previousSnapshot);
        RefreshAll();
    }
}
