/*
 * Builds the preview window's theme toolbar, its table of preview entries and its visual coverage
 * report. The toolbar's buttons switch the app theme, start a batch capture into an output folder
 * under the repository root, or open one component library window tracked in
 * `_componentLibraryWindow`. Each table row shows one `PreviewEntry` and has a button that awaits
 * the entry's open delegate, reporting progress through the shared `_statusText`. The coverage
 * report turns three fixed tool entries and every preview list into `VisualCoverageEntry` records.
 * `OpenOwnedDialog` and `OpenDetachedModeless` wrap window factories into the deferred open
 * delegates that entries run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.Logging;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace GalvaRia.Product.Diagnostics
{
    /// <summary>
    /// Review-oriented product preview window.
    /// It exists to open real business dialogs/pages with fixtures,
    /// so product-level visual review does not need to guess dialog paths.
    /// </summary>
    internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
    {
        /// <summary>
        /// Children are added left to right: the label, eight theme buttons, the capture button,
        /// then the component library button.
        /// </summary>
        private Control BuildThemeToolbar()
        {
            var toolbar = new FxStackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            var label = new FxTextBlock
            {
                Text = "主题：",
                VerticalAlignment = VerticalAlignment.Center
            };
            label.SetFontSizeKey(FontKeys.Smaller);
            label.SetForegroundKey("Brush.TextSecondary");
            toolbar.Children.Add(label);
            // The first argument is only the caption; the second is the id handed to
            // `ThemeManager.Current.SetTheme` on click.
            AddThemeButton(toolbar, "经典黑", "ThemeDark");
            AddThemeButton(toolbar, "简洁白", "ThemeLight");
            AddThemeButton(toolbar, "晴空蓝", "ThemeSkyBlue");
            AddThemeButton(toolbar, "赤焰黑", "ThemeClassic");
            AddThemeButton(toolbar, "清爽青", "ThemeFresh");
            AddThemeButton(toolbar, "深邃蓝", "ThemeBlueBlack");
            AddThemeButton(toolbar, "活力绿", "ThemeTradingGreen");
            AddThemeButton(toolbar, "石墨灰", "ThemeNeutralGray");
            var captureButton = new FxButton
            {
                Content = "批量截图",
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small,
                Margin = new Thickness(16, 0, 0, 0)
            };
            // The button stays disabled for the whole await, so a second click cannot start an
            // overlapping capture. The catch logs the failure and shows it in the status line, so
            // the exception does not escape this async event handler. The finally re-enables the
            // button on success and on failure.
            captureButton.Click += async (_, _) =>
            {
                try
                {
                    captureButton.IsEnabled = false;
                    // The path is the repository root plus `output/product-theme-gallery`; for
                    // example, a root of `C:\repo` gives `C:\repo\output\product-theme-gallery` on
                    // Windows.
                    var outputDirectory = Path.Combine(ResolveRepositoryRoot(), "output", "product-theme-gallery");
                    await CaptureThemeGalleryAsync(outputDirectory);
                }
                catch (Exception ex)
                {
                    LogHelper.Quote.LogError($"[{nameof(DialogPreviewWindow)}] Capture theme gallery failed. error={ex}");
                    SetStatus("批量截图失败：" + ex.Message, "Brush.StatusError100");
                }
                finally
                {
                    captureButton.IsEnabled = true;
                }
            };
            toolbar.Children.Add(captureButton);

            FxButton componentLibraryButton = new()
            {
                Content = "打开组件库",
                Variant = GalvaRiaButtonVariant.Secondary,
                Size = GalvaRiaControlSize.Small,
            };
            componentLibraryButton.Click += (_, _) => OpenComponentLibraryWindow();
            toolbar.Children.Add(componentLibraryButton);

            return toolbar;
        }

        /// <summary>
        /// When a tracked window is visible it is brought to the front instead of opening a second
        /// one. The Closed handler clears the field, so the next click after the user closes the
        /// window creates a fresh one.
        /// </summary>
        private void OpenComponentLibraryWindow()
        {
            // A tracked window that is no longer visible falls through and is replaced by a new
            // instance.
            if (_componentLibraryWindow is not null && _componentLibraryWindow.IsVisible)
            {
                _componentLibraryWindow.Activate();
                return;
            }
            _componentLibraryWindow = new CompositeControl.ComponentLibrary.ComponentLibraryWindow();
            _componentLibraryWindow.Closed += (_, _) => _componentLibraryWindow = null;
            _componentLibraryWindow.Show();
        }

        /// <summary>
        /// The field is cleared before `Close`, so nothing can reach a window that is already
        /// closing through `_componentLibraryWindow`. The Closed handler's own reset to null then
        /// has no further effect.
        /// </summary>
        private void CloseComponentLibraryWindow()
        {
            var window = _componentLibraryWindow;
            if (window is null)
                return;
            _componentLibraryWindow = null;
            window.Close();
        }

        /// <summary>
        /// The button's click handler captures `themeId`, so each button keeps its own id.
        /// </summary>
        private static void AddThemeButton(Panel toolbar, string text, string themeId)
        {
            var button = new FxButton
            {
                Content = text,
                Size = GalvaRiaControlSize.Small,
                Variant = GalvaRiaButtonVariant.Secondary
            };
            button.Click += (_, _) => ThemeManager.Current.SetTheme(themeId);
            toolbar.Children.Add(button);
        }

        /// <summary>
        /// Columns 0 to 5 follow the same order as the cells that `CreateRowContent` places. Both
        /// methods use `CreateRowGrid`, which keeps the headers lined up with the row values.
        /// </summary>
        private static Control BuildTableHeader()
        {
            var grid = CreateRowGrid();
            grid.Margin = new Thickness(0, 4, 0, 0);
            grid.Children.Add(CreateHeaderCell("编号", 0));
            grid.Children.Add(CreateHeaderCell("业务", 1));
            grid.Children.Add(CreateHeaderCell("文件", 2));
            grid.Children.Add(CreateHeaderCell("当前情况", 3));
            grid.Children.Add(CreateHeaderCell("弹出时机", 4));
            grid.Children.Add(CreateHeaderCell("操作", 5));
            return grid;
        }

        /// <summary>
        /// Clearing first means that calling this again replaces the rows instead of appending to
        /// them. Numbering is 1-based, so the third entry shows 3.
        /// </summary>
        private void RenderRows(StackPanel rowsHost, IReadOnlyList<PreviewEntry> entries)
        {
            rowsHost.Children.Clear();
            for (var i = 0; i < entries.Count; i++)
                rowsHost.Children.Add(BuildRow(i + 1, entries[i]));
        }

        private Control BuildRow(int index, PreviewEntry entry)
        {
            var border = new FxBorder
            {
                Padding = new Thickness(12, 10),
                Child = CreateRowContent(index, entry)
            };
            border.SetBackgroundKey("Brush.SurfaceQuinary");
            border.SetBorderBrushKey("Brush.Border12");
            border.SetCornerRadiusMetric(ComponentMetricKeys.RadiusSm);
            return border;
        }

        private Control CreateRowContent(int index, PreviewEntry entry)
        {
            var grid = CreateRowGrid();

            grid.Children.Add(CreateValueCell(index.ToString(), 0, "Brush.TextSecondary"));
            grid.Children.Add(CreateValueCell(entry.Business, 1, "Brush.TextPrimary"));
            grid.Children.Add(CreateValueCell(entry.FilePath, 2, "Brush.TextSecondary"));
            grid.Children.Add(CreateValueCell(entry.CurrentState, 3, "Brush.TextPrimary"));
            grid.Children.Add(CreateValueCell(entry.TriggerScenario, 4, "Brush.TextSecondary"));

            var action = new FxButton
            {
                Content = "打开预览",
                Variant = GalvaRiaButtonVariant.Primary,
                Size = GalvaRiaControlSize.Small,
                HorizontalAlignment = HorizontalAlignment.Right,
                MinWidth = 96
            };
            // This async lambda is an event handler. `HandleOpenPreviewAsync` catches its own
            // exceptions, so failures end up in the status line instead of escaping the handler.
            action.Click += async (_, _) => await HandleOpenPreviewAsync(entry);
            // Column 5 lines the button up under the last header cell.
            Grid.SetColumn(action, 5);
            grid.Children.Add(action);

            return grid;
        }

        /// <summary>
        /// The status moves from an in-progress message to either success or error, using the same
        /// text slot. Only the file name is shown: a `FilePath` of `src/a/B.cs` is shown as `B.cs`.
        /// The success message is set once `OpenAsync` completes.
        /// </summary>
        private async Task HandleOpenPreviewAsync(PreviewEntry entry)
        {
            try
            {
                SetStatus($"正在打开：{Path.GetFileName(entry.FilePath)}", "Brush.TextSecondary");
                await entry.OpenAsync();
                SetStatus($"已触发预览：{Path.GetFileName(entry.FilePath)}", "Brush.StatusSuccess100");
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[{nameof(DialogPreviewWindow)}] Open preview failed. file={entry.FilePath}, error={ex}");
                SetStatus($"打开失败：{Path.GetFileName(entry.FilePath)}，{ex.Message}", "Brush.StatusError100");
            }
        }

        /// <summary>
        /// The capture handler and the preview handler both write here, so whichever writes last
        /// wins.
        /// </summary>
        private void SetStatus(string text, string foregroundKey)
        {
            _statusText.Text = text;
            _statusText.SetForegroundKey(foregroundKey);
        }

        /// <summary>
        /// Passes the repository root and the full lazy entry sequence to
        /// `VisualCoverageRegistry.BuildReport`.
        /// </summary>
        private VisualCoverageReport BuildCoverageReport()
        {
            return VisualCoverageRegistry.BuildReport(
                ResolveRepositoryRoot(),
                EnumerateCoverageEntries());
        }

        /// <summary>
        /// Yields lazily: first three fixed records for the inspection tools themselves, then every
        /// preview list under its category label in the order written. Each list is read only when
        /// enumeration reaches it.
        /// </summary>
        private IEnumerable<VisualCoverageEntry> EnumerateCoverageEntries()
        {
            yield return new VisualCoverageEntry(
                "Product视觉巡检",
                "业务主题视觉巡检窗口",
                "src/GalvaRia.Product/Diagnostics/DialogPreviewWindow.cs",
                "覆盖清单、基础控件、业务页面、Widget、一级页面、弹窗和空状态总入口",
                "标题栏调试码 finnexdebugcodepreview",
                true);
            yield return new VisualCoverageEntry(
                "基础控件巡检",
                "GalvaRia.UI 基础控件矩阵",
                "src/GalvaRia.UI/Controls/Diagnostics/GalvaRiaUiFoundationGalleryPanel.cs",
                "按钮、输入、选择、表格、反馈和浮层基础控件矩阵",
                "Product 视觉巡检窗口默认页签",
                true);
            yield return new VisualCoverageEntry(
                "组件库/Token工作台",
                "组件库工作台",
                "src/GalvaRia.CompositeControl/ComponentLibrary",
                "颜色、字体、图标、组件 token，以及 hover、Popup、Popover、Tooltip 状态矩阵",
                "Product 视觉巡检窗口打开组件库后逐项悬停，并打开预览浮层和菜单",
                true);
            foreach (VisualCoverageEntry entry in ToCoverageEntries("业务页面巡检", _businessEntries))
                yield return entry;
            foreach (VisualCoverageEntry entry in ToCoverageEntries("Widget实例巡检", _widgetEntries))
                yield return entry;
            foreach (VisualCoverageEntry entry in ToCoverageEntries("一级页面状态", _pageStateEntries))
                yield return entry;
            foreach (VisualCoverageEntry entry in ToCoverageEntries("待优化弹窗", _pendingEntries))
                yield return entry;
            foreach (VisualCoverageEntry entry in ToCoverageEntries("已迁移 Modal", _modalEntries))
                yield return entry;
            foreach (VisualCoverageEntry entry in ToCoverageEntries("非Modal", _nonModalEntries))
                yield return entry;
            foreach (VisualCoverageEntry entry in ToCoverageEntries("空状态预览", _emptyStateEntries))
                yield return entry;
        }

        /// <summary>
        /// An entry counts as a capture target when it has either static capture content or a
        /// factory for a capture window. The second record, if one is emitted, inherits the same
        /// flag.
        /// </summary>
        private static IEnumerable<VisualCoverageEntry> ToCoverageEntries(
            string category,
            IEnumerable<PreviewEntry> entries)
        {
            foreach (PreviewEntry entry in entries)
            {
                bool isCaptureTarget = entry.CaptureContent is not null ||
                    entry.CreateCaptureWindowAsync is not null;
                yield return new VisualCoverageEntry(
                    category,
                    entry.Business,
                    entry.FilePath,
                    entry.CurrentState,
                    entry.TriggerScenario,
                    isCaptureTarget);
                // This adds a second record whose path is `WidgetKey: <key>`, so the widget
                // appears in the coverage report as well. For example, key `Quote` with path
                // `src/X.cs` gives two records, while path `WidgetKey: Quote` gives only one. The
                // prefix check ignores case.
                if (!string.IsNullOrEmpty(entry.CoveredWidgetKey) &&
                    !entry.FilePath.StartsWith("WidgetKey:", StringComparison.OrdinalIgnoreCase))
                {
                    yield return new VisualCoverageEntry(
                        category,
                        entry.Business,
                        $"WidgetKey: {entry.CoveredWidgetKey}",
                        entry.CurrentState,
                        entry.TriggerScenario,
                        isCaptureTarget);
                }
            }
        }

        /// <summary>
        /// Returns a deferred opener: the window is created only when the delegate runs, then shown
        /// as a dialog owned by this preview window, with null passed as the third argument.
        /// </summary>
        private Func<Task> OpenOwnedDialog(Func<Task<Window>> createWindowAsync)
        {
            return async () =>
            {
                var dialog = await createWindowAsync();
                await GalvaRiaWindow.ShowOwnedDialogAsync(dialog, this, null);
            };
        }

        /// <summary>
        /// A `GalvaRiaWindow` is shown through `ShowDetachedModeless` with this window passed in.
        /// Any other window type gets a plain `Show` with no owner.
        /// </summary>
        private Func<Task> OpenDetachedModeless(Func<Task<Window>> createWindowAsync)
        {
            return async () =>
            {
                var window = await createWindowAsync();
                if (window is GalvaRiaWindow galvaRiaWindow)
                    galvaRiaWindow.ShowDetachedModeless(this);
                else
                    window.Show();
            };
        }
    }
}
