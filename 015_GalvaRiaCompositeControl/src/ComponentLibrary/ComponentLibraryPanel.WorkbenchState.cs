/*
 * Builds color swatch visuals and manages the workbench's editing state: bulk reset, cleanup and
 * test actions on appearance overrides, lazy building and refreshing of editor tabs, and an
 * undo/redo history made of snapshots. Each bulk action takes a snapshot first, stops the color
 * persist timer and flushes pending overrides, edits a copy of the settings, saves it, reapplies
 * reference token overrides, and commits a history entry against the earlier snapshot before
 * refreshing the UI. While a tab builder runs, refreshers are filed under that tab's index and
 * replayed on later visits. Undo and redo move entries between two stacks and restore a stored
 * snapshot.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business.Appearance;
using GalvaRia.UI;
using System.Text.Json;

namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    /// <summary>
    /// Returns a 28x28 swatch in which a rounded overlay filled with the color sits over a 2x2
    /// checkerboard, so a translucent color lets the checker show through. Callers use updateSwatch
    /// to recolor the overlay in place without rebuilding the visual. Text that does not parse
    /// makes the overlay transparent, so only the checkerboard shows.
    /// </summary>
    static Border CreateColorSwatchVisual(string colorText, out Action<string> updateSwatch)
    {
        var color = ParseColorOrTransparent(colorText);
        var inner = new FxGrid
        {
            Width = 28,
            Height = 28,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            RowDefinitions = new RowDefinitions("*,*"),
            ClipToBounds = true,
        };
        // 白底 / 灰底一格一格交替
        inner.Children.Add(CreateCheckerCell("#F3F4F6", 0, 0));
        inner.Children.Add(CreateCheckerCell("#D7DAE0", 1, 0));
        inner.Children.Add(CreateCheckerCell("#D7DAE0", 0, 1));
        inner.Children.Add(CreateCheckerCell("#F3F4F6", 1, 1));

        var overlay = new FxBorder
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(4),
        };
        // The overlay spans both rows and columns so it covers the whole checkerboard, and it is
        // added last so it draws above the four cells.
        Grid.SetColumnSpan(overlay, 2);
        Grid.SetRowSpan(overlay, 2);
        inner.Children.Add(overlay);

        // The closure keeps a reference to this overlay, and each call assigns a new brush rather
        // than changing the old one.
        updateSwatch = value =>
        {
            overlay.Background = new SolidColorBrush(ParseColorOrTransparent(value));
        };

        var swatch = new FxBorder
        {
            Width = 28,
            Height = 28,
            ClipToBounds = true,
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(1),
            Child = inner,
        };
        swatch.SetBorderBrushKey("Brush.Border12");
        return swatch;
    }

    /// <summary>
    /// Overload for swatches that never change after they are built; it discards the updater.
    /// </summary>
    static Control CreateColorSwatchVisual(string colorText)
    {
        return CreateColorSwatchVisual(colorText, out _);
    }

    /// <summary>
    /// Color.Parse only receives text that TryNormalizeColor accepted; anything else falls back to
    /// Transparent.
    /// </summary>
    private static Color ParseColorOrTransparent(string colorText)
    {
        return TryNormalizeColor(colorText, out var normalized)
            ? Color.Parse(normalized)
            : Colors.Transparent;
    }

    private static Border CreateCheckerCell(string hex, int column, int row)
    {
        var cell = new FxBorder
        {
            Background = new SolidColorBrush(Color.Parse(hex)),
        };
        Grid.SetColumn(cell, column);
        Grid.SetRow(cell, row);
        return cell;
    }

    private void RestoreCurrentThemeDefaults()
    {
        // Does nothing while RefreshCurrentEditorTab has the refresh flag set, so a call that
        // arrives during a refresh changes no settings.
        if (_isRefreshingEditor) return;

        var historyBefore = CaptureWorkbenchSnapshot();
        // The timer is stopped before flushing so that pending edits are written now and the timer
        // cannot persist them later on top of the reset.
        _colorPersistTimer.Stop();
        FlushPendingColorOverrides();

        // Edits go to a copy; nothing is persisted until SaveAndApply below.
        var defaults = _appearanceSettingsManager.GetSettingsCopy();
        var themeId = defaults.ThemeId;

        // 仅清掉当前主题下的覆盖，绝不动其它主题或全局默认值
        var changed = false;
        // Remove returns true only if the current theme had an entry, and |= keeps changed true
        // once any step has set it. Metric and font-size overrides are single maps that are not
        // keyed by theme, so they are emptied whole.
        changed |= defaults.ThemeColorTokenOverrides.Remove(themeId);
        changed |= defaults.ThemeSemanticTokenRefOverrides.Remove(themeId);
        if (defaults.MetricTokenOverrides.Count > 0) { defaults.MetricTokenOverrides.Clear(); changed = true; }
        if (defaults.FontSizeOverrides.Count > 0) { defaults.FontSizeOverrides.Clear(); changed = true; }

        const string DefaultFontFamily = "PingFang SC, Hiragino Sans GB, Arial Unicode MS, Microsoft YaHei UI, Microsoft YaHei, Noto Sans CJK SC, Source Han Sans SC, Segoe UI, Helvetica Neue, Arial, sans-serif";
        // The ordinal comparison means any difference at all, including case or spacing, resets
        // the font family.
        if (!string.Equals(defaults.FontFamily, DefaultFontFamily, StringComparison.Ordinal))
        {
            defaults.FontFamily = DefaultFontFamily;
            changed = true;
        }
        // The tolerance absorbs floating-point noise: a scale of 1.00005 counts as default and is
        // left alone, while 1.1 is set back to 1.0.
        if (Math.Abs(defaults.FontScale - 1.0) > 0.0001)
        {
            defaults.FontScale = 1.0;
            changed = true;
        }

        // Local and pending color state is cleared even when nothing changed, so the editor then
        // reads values back from the saved settings.
        _localColorTokenValues.Clear();
        _pendingColorOverrides.Clear();
        ClearColorResolutionCache();

        if (changed)
        {
            _appearanceSettingsManager.SaveAndApply(defaults);
        }

        LoadSemanticTokenRefs();
        ReapplyConfiguredReferenceTokenOverrides();
        // If the fingerprints before and after match, for example a reset on settings that were
        // already default, no history entry is added.
        CommitWorkbenchHistory("一键恢复", historyBefore);
        RefreshAll();
    }

    private void CleanupLegacyCascadedColorOverrides()
    {
        if (_isRefreshingEditor) return;

        var historyBefore = CaptureWorkbenchSnapshot();
        _colorPersistTimer.Stop();
        FlushPendingColorOverrides();

        var config = _appearanceSettingsManager.GetSettingsCopy();
        // The early return also leaves the timer stopped and pending edits flushed, and no history
        // entry is committed.
        if (!config.ThemeColorTokenOverrides.TryGetValue(config.ThemeId, out var themeOverrides) || themeOverrides.Count == 0)
        {
            return;
        }

        var bindings = CollectCascadedReferenceBindings();
        // The set is case-insensitive, matching the override dictionaries, and it drops blank keys
        // and duplicates shared by several bindings.
        var keysToRemove = new HashSet<string>(
            bindings.SelectMany(binding => new[] { binding.ColorKey, binding.BrushKey })
                .Where(key => !string.IsNullOrWhiteSpace(key)),
            StringComparer.OrdinalIgnoreCase);

        var removedCount = 0;
        foreach (var key in keysToRemove)
        {
            if (themeOverrides.Remove(key))
            {
                removedCount++;
            }
        }

        if (removedCount <= 0)
        {
            return;
        }

        // An emptied per-theme map is removed, so no empty entry is left for the theme.
        if (themeOverrides.Count == 0)
        {
            config.ThemeColorTokenOverrides.Remove(config.ThemeId);
        }

        // Pending edits for the removed keys are dropped so a later flush cannot write them back.
        DiscardPendingColorOverrides(keysToRemove);

        // Notifications are deferred until the scope ends, so all the runtime removals are
        // announced as one batch; every binding is removed, not only those that had a saved
        // override.
        using (ThemeManager.Current.DeferNotifications())
        {
            foreach (var binding in bindings)
            {
                ThemeManager.Current.RemoveColorTokenOverride(binding.ColorKey, binding.BrushKey);
            }
        }

        _appearanceSettingsManager.SaveAndApply(config);
        LoadSemanticTokenRefs();
        ReapplyConfiguredReferenceTokenOverrides();
        CommitWorkbenchHistory("清理配置", historyBefore);
        RefreshAll();
        SchedulePreviewRefresh();
    }

    private void ApplySurfaceBackgroundTestRefs()
    {
        if (_isRefreshingEditor) return;

        var historyBefore = CaptureWorkbenchSnapshot();
        _colorPersistTimer.Stop();
        FlushPendingColorOverrides();

        // Each item of SurfaceBackgroundTestRefs pairs a color key with a reference key; the
        // override keys for all color keys are collected and duplicates that differ only in case
        // are removed.
        var targetKeys = CollectColorOverrideKeys(SurfaceBackgroundTestRefs.Select(item => item.Item1).ToArray())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var config = _appearanceSettingsManager.GetSettingsCopy();
        var changed = false;

        // Direct color overrides for the target keys are removed from the current theme before the
        // references are written.
        if (config.ThemeColorTokenOverrides.TryGetValue(config.ThemeId, out var themeOverrides))
        {
            foreach (var key in targetKeys)
            {
                changed |= themeOverrides.Remove(key);
            }

            if (themeOverrides.Count == 0)
            {
                config.ThemeColorTokenOverrides.Remove(config.ThemeId);
            }
        }

        // Pending edits are discarded and settings saved only when an override was actually
        // removed.
        if (changed)
        {
            DiscardPendingColorOverrides(targetKeys);
            _appearanceSettingsManager.SaveAndApply(config);
        }

        // Every reference is written both to the local values and through SaveSemanticTokenRef,
        // one key at a time, whether or not anything was removed above.
        foreach (var (colorKey, refKey) in SurfaceBackgroundTestRefs)
        {
            _localColorTokenValues[colorKey] = refKey;
            _appearanceSettingsManager.SaveSemanticTokenRef(colorKey, refKey);
        }

        ClearColorResolutionCache();
        ReapplyConfiguredReferenceTokenOverrides();
        CommitWorkbenchHistory("背景测试", historyBefore);
        // Only the visible tab is refreshed here, unlike the full RefreshAll used by the other
        // bulk actions.
        RefreshCurrentEditorTab();
        SchedulePreviewRefresh();
    }

    private void RefreshCurrentEditorTab()
    {
        // The flag makes the bulk actions above return early while tab content is built or
        // refreshed, and the finally block clears it even if a builder throws. Indexes outside 0
        // to 5 do nothing.
        _isRefreshingEditor = true;
        try
        {
            switch (_editorTabIndex)
            {
                case 0:
                    EnsureEditorTabContent(0, _rawEditorTabHost, BuildRawColorsTab);
                    return;
                case 1:
                    EnsureEditorTabContent(1, _semanticEditorTabHost, BuildSemanticColorsTab);
                    return;
                case 2:
                    EnsureEditorTabContent(2, _businessEditorTabHost, BuildBusinessColorsTab);
                    return;
                case 3:
                    EnsureEditorTabContent(3, _appearanceEditorTabHost, BuildAppearanceTab);
                    return;
                case 4:
                    EnsureEditorTabContent(4, _layoutEditorTabHost, BuildLayoutTab);
                    return;
                case 5:
                    EnsureEditorTabContent(5, _typographyEditorTabHost, BuildTypographyTab);
                    return;
            }
        }
        finally
        {
            _isRefreshingEditor = false;
        }
    }

    private void EnsureEditorTabContent(int tabIndex, ContentControl host, Func<Control> builder)
    {
        // On the first visit the host gets a placeholder and the real build is posted at
        // Background priority. Later visits rerun the registered refreshers instead of building
        // the tab again.
        if (host.Content is null)
        {
            // 先放一个占位符，让 tab 切换是瞬时响应的
            var placeholder = new FxTextBlock
            {
                Text = "加载中…",
                Margin = new Thickness(12),
            };
            placeholder.SetForegroundKey("Brush.TextSecondary");
            host.Content = placeholder;

            // 用 Background 调度真正的构建，避免阻塞当前帧的 tab 切换渲染
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                using var tab = ComponentLibraryPerformanceProfiler.Measure($"Build tab {tabIndex}");
                // Setting the index around the builder call makes every RegisterEditorTabRefresher
                // call made during the build land under this tab; -1 then closes registration.
                _buildingEditorTabIndex = tabIndex;
                host.Content = builder();
                _buildingEditorTabIndex = -1;
            }, Avalonia.Threading.DispatcherPriority.Background);
            return;
        }

        RefreshEditorTabState(tabIndex);
    }

    private void RegisterEditorTabRefresher(Action action)
    {
        // Outside a tab build the index is -1, so the registration is ignored.
        if (_buildingEditorTabIndex < 0) return;

        if (!_editorTabRefreshers.TryGetValue(_buildingEditorTabIndex, out var refreshers))
        {
            refreshers = [];
            _editorTabRefreshers[_buildingEditorTabIndex] = refreshers;
        }
        refreshers.Add(action);
    }

    private void RegisterTokenDependencyRefresher(ComponentLibraryTokenDependencySet dependencies, Action action)
    {
        // One action is listed under each dependency in the set, so a change to any of them
        // triggers it; an empty set registers nothing.
        if (dependencies.IsEmpty) return;

        foreach (var dependency in dependencies.Items)
        {
            if (!_tokenDependencyRefreshers.TryGetValue(dependency, out var refreshers))
            {
                refreshers = [];
                _tokenDependencyRefreshers[dependency] = refreshers;
            }
            refreshers.Add(action);
        }
    }

    private void RefreshEditorTabState(int tabIndex)
    {
        // The cache is cleared and the resolve counter reset even when the tab has no refreshers.
        ClearColorResolutionCache();
        _resolveCallCount = 0;
        if (!_editorTabRefreshers.TryGetValue(tabIndex, out var refreshers)) return;

        using var total = ComponentLibraryPerformanceProfiler.Measure($"RefreshEditorTab[{tabIndex}] total");
        foreach (var refresh in refreshers)
        {
            refresh();
        }
    }

    private void RefreshTokenDependencyState(ComponentLibraryTokenDependency dependency)
    {
        // Same reset as the per-tab refresh, but the refreshers are chosen by token dependency
        // instead of by tab.
        ClearColorResolutionCache();
        _resolveCallCount = 0;
        if (!_tokenDependencyRefreshers.TryGetValue(dependency, out var refreshers)) return;

        using var total = ComponentLibraryPerformanceProfiler.Measure($"RefreshTokenDep[{dependency}] total");
        foreach (var refresh in refreshers)
        {
            refresh();
        }
    }

    private WorkbenchSnapshot CaptureWorkbenchSnapshot()
    {
        // The config is deep-cloned and the dictionaries are copied, so later edits to live state
        // do not change the snapshot.
        return new WorkbenchSnapshot(
            CloneAppearanceConfig(_appearanceSettingsManager.GetSettingsCopy()),
            new Dictionary<string, string>(_localColorTokenValues, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, (string Hex, string? RefKey)>(_pendingColorOverrides, StringComparer.OrdinalIgnoreCase),
            _selectedPreviewTokenName,
            _selectedPreviewTokenDescription);
    }

    private void CommitWorkbenchHistory(string label, WorkbenchSnapshot before)
    {
        // Nothing is recorded while a snapshot is being restored or while history is suppressed.
        if (_isRestoringHistory || _isHistorySuppressed)
        {
            return;
        }

        var after = CaptureWorkbenchSnapshot();
        if (CreateSnapshotFingerprint(before) == CreateSnapshotFingerprint(after))
        {
            return;
        }

        // A new entry clears the redo stack, and the toolbar is rebuilt after the stacks change.
        _undoStack.Push(new WorkbenchHistoryEntry(label, before, after));
        TrimHistoryStack(_undoStack);
        _redoStack.Clear();
        _toolbarHost.Content = BuildToolbar();
    }

    private static void TrimHistoryStack(Stack<WorkbenchHistoryEntry> stack)
    {
        if (stack.Count <= MaxHistoryEntries)
        {
            return;
        }

        // A Stack enumerates from the top, so Take keeps the newest entries. With a limit of 3 and
        // a stack of E,D,C,B,A from top to bottom, Take gives E,D,C, Reverse gives C,D,E, and
        // pushing those leaves E on top again.
        var entries = stack.Take(MaxHistoryEntries).Reverse().ToArray();
        stack.Clear();
        foreach (var entry in entries)
        {
            stack.Push(entry);
        }
    }

    private void UndoWorkbenchChange()
    {
        if (_undoStack.Count == 0)
        {
            return;
        }

        var entry = _undoStack.Pop();
        _redoStack.Push(entry);
        // Undo restores the state before the change, and redo below restores the state after it;
        // each moves the entry onto the opposite stack.
        RestoreWorkbenchSnapshot(entry.Before);
    }

    private void RedoWorkbenchChange()
    {
        if (_redoStack.Count == 0)
        {
            return;
        }

        var entry = _redoStack.Pop();
        _undoStack.Push(entry);
        RestoreWorkbenchSnapshot(entry.After);
    }

    private void RestoreWorkbenchSnapshot(WorkbenchSnapshot snapshot)
    {
        // While this flag is set, CommitWorkbenchHistory calls made during the restore are
        // ignored. The timer is stopped so that a queued persist cannot write old pending edits
        // after the restore.
        _isRestoringHistory = true;
        try
        {
            _colorPersistTimer.Stop();
            _pendingColorOverrides.Clear();
            _localColorTokenValues.Clear();
            foreach (var entry in snapshot.LocalColorTokenValues)
            {
                _localColorTokenValues[entry.Key] = entry.Value;
            }

            _selectedPreviewTokenName = snapshot.SelectedPreviewTokenName;
            _selectedPreviewTokenDescription = snapshot.SelectedPreviewTokenDescription;
            ClearColorResolutionCache();

            // A clone is saved, so the snapshot object is not handed over and it can be restored
            // again.
            _appearanceSettingsManager.SaveAndApply(CloneAppearanceConfig(snapshot.Config));

            // Pending overrides are restored after the saved config so they sit on top of it. They
            // are applied transiently and are not persisted, and a missing RefKey falls back to
            // the key itself.
            foreach (var entry in snapshot.PendingColorOverrides)
            {
                _pendingColorOverrides[entry.Key] = (entry.Value.Hex, entry.Value.RefKey);
            }
            if (_pendingColorOverrides.Count > 0)
            {
                _appearanceSettingsManager.ApplyColorOverridesTransient(
                    _pendingColorOverrides.Select(item => (item.Key, item.Value.RefKey ?? item.Key, item.Value.Hex)));
            }
            ReapplyConfiguredReferenceTokenOverrides();
            RefreshAll();
        }
        finally
        {
            _isRestoringHistory = false;
        }
    }

    private static AppearanceSettingsConfig CloneAppearanceConfig(AppearanceSettingsConfig source)
    {
        // Every dictionary and every color override object is newly created, and each copy uses
        // OrdinalIgnoreCase whatever comparer the source used.
        return new AppearanceSettingsConfig
        {
            ThemeId = source.ThemeId,
            FontFamily = source.FontFamily,
            FontScale = source.FontScale,
            FontSizeOverrides = new Dictionary<string, double>(source.FontSizeOverrides, StringComparer.OrdinalIgnoreCase),
            MetricTokenOverrides = new Dictionary<string, double>(source.MetricTokenOverrides, StringComparer.OrdinalIgnoreCase),
            FontFamilyTokenOverrides = new Dictionary<string, string>(source.FontFamilyTokenOverrides, StringComparer.OrdinalIgnoreCase),
            ThemeColorTokenOverrides = source.ThemeColorTokenOverrides.ToDictionary(
                theme => theme.Key,
                theme => theme.Value.ToDictionary(
                    item => item.Key,
                    item => new AppearanceColorTokenOverride
                    {
                        BrushKey = item.Value.BrushKey,
                        ColorValue = item.Value.ColorValue,
                        ResourceKey = item.Value.ResourceKey,
                    },
                    StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
            ThemeSemanticTokenRefOverrides = source.ThemeSemanticTokenRefOverrides.ToDictionary(
                theme => theme.Key,
                theme => new Dictionary<string, string>(theme.Value, StringComparer.OrdinalIgnoreCase),
                StringComparer.OrdinalIgnoreCase),
        };
    }
}
