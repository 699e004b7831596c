/*
 * Builds the header, theme toolbar and entry table of a diagnostics preview window, and turns its
 * preview entries into visual-coverage records. The header places the shared _statusText block,
 * which SetStatus later updates from row buttons, capture runs and failures. Toolbar buttons
 * switch the application theme through ThemeManager, run a batch capture into a folder under the
 * repository root, or open a single tracked component-library window. Each table row awaits its
 * entry's OpenAsync delegate, which OpenOwnedDialog or OpenDetachedModeless can build from a
 * window factory. The coverage report lists three fixed entries, then every entry list in a fixed
 * category order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;
using GalvaRia.Logging;
using Thickness = Avalonia.Thickness;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// Stacks title, description, warning-colored note, theme toolbar and the _statusText field;
    /// because an Avalonia control can have only one visual parent, this method can attach
    /// _statusText to only one header.
    /// </summary>
    private Control BuildHeader()
    {
        var stack = new FxStackPanel { Spacing = 12 };
        var title = new FxTextBlock { Text = "业务主题视觉巡检面板" };
        title.SetFontSizeKey(FontKeys.Big);
        title.SetForegroundKey("Brush.TextPrimary");

        var description = new FxTextBlock
        {
            Text = "这里集中预览当前已梳理的真实业务页面、业务弹窗、非模态窗和空状态。先切换主题，再点击“打开预览”即可按真实 owner 链路拉起目标窗口。",
            TextWrapping = TextWrapping.Wrap
        };
        description.SetFontSizeKey(FontKeys.Normal);
        description.SetForegroundKey("Brush.TextSecondary");

        var note = new FxTextBlock
        {
            Text = "说明：GalvaRia.UI 内嵌巡检面板负责基础控件；本窗口运行在 Product 层，负责真实 Product / CompositeControl / Widgets / Trade.Widgets 可见界面巡检。",
            TextWrapping = TextWrapping.Wrap
        };
        note.SetFontSizeKey(FontKeys.Smaller);
        note.SetForegroundKey("Brush.StatusWarning100");

        stack.Children.Add(title);
        stack.Children.Add(description);
        stack.Children.Add(note);
        stack.Children.Add(BuildThemeToolbar());
        stack.Children.Add(_statusText);
        return stack;
    }

    /// <summary>
    /// Lays out one horizontal row: a label, one button per theme id, then the capture and
    /// component-library buttons.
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

        // Each call pairs a display caption with the theme id passed to
        // ThemeManager.Current.SetTheme when that button is clicked.
        AddThemeButton(toolbar, "经典黑", "ThemeDark");
        AddThemeButton(toolbar, "简洁白", "ThemeLight");
        AddThemeButton(toolbar, "晴空蓝", "ThemeSkyBlue");
        AddThemeButton(toolbar, "赤焰黑", "ThemeClassic");
        AddThemeButton(toolbar, "清爽黄", "ThemeFresh");
        AddThemeButton(toolbar, "深邃蓝", "ThemeBlueBlack");
        AddThemeButton(toolbar, "活力绿", "ThemeTradingGreen");
        AddThemeButton(toolbar, "石墨灰", "ThemeNeutralGray");

        // The 16-pixel left margin sets the action buttons apart from the theme buttons.
        var captureButton = new FxButton
        {
            Content = "批量截图",
            Variant = GalvaRiaButtonVariant.Normal,
            Size = GalvaRiaControlSize.Small,
            Margin = new Thickness(16, 0, 0, 0)
        };
        // The handler is an async lambda on an event, so its exceptions cannot reach a caller; the
        // catch turns them into a log line and a status message in the error color instead.
        captureButton.Click += async (_, _) =>
        {
            try
            {
                // Disabling the button keeps a second click from starting an overlapping capture
                // run; the finally block enables it again even when the capture throws.
                captureButton.IsEnabled = false;
                var root = ResolveRepositoryRoot();
                // With a repository root of /repo, screenshots go to
                // /repo/output/product-theme-gallery.
                var directory = System.IO.Path.Combine(root, "output", "product-theme-gallery");
                await CaptureThemeGalleryAsync(directory);
            }
            catch (Exception ex)
            {
                GalvaRia.Logging.LogHelper.Quote.LogError($"[DialogPreviewWindow] Capture theme gallery failed. error={ex}");
                SetStatus("批量截图失败：" + ex.Message, "Brush.StatusError100");
            }
            finally
            {
                captureButton.IsEnabled = true;
            }
        };
        toolbar.Children.Add(captureButton);

        var componentLibraryButton = new FxButton
        {
            Content = "打开组件库",
            Variant = GalvaRiaButtonVariant.Normal,
            Size = GalvaRiaControlSize.Small
        };
        componentLibraryButton.Click += (_, _) => OpenComponentLibraryWindow();
        toolbar.Children.Add(componentLibraryButton);
        return toolbar;
    }

    /// <summary>
    /// Keeps at most one component-library window tracked in _componentLibraryWindow and brings a
    /// visible one to the front instead of creating another.
    /// </summary>
    private void OpenComponentLibraryWindow()
    {
        // A tracked window that is not visible fails this test, and a new window replaces the
        // field.
        if (_componentLibraryWindow is { IsVisible: true })
        {
            _componentLibraryWindow.Activate();
            return;
        }

        _componentLibraryWindow = new GalvaRia.CompositeControl.ComponentLibrary.ComponentLibraryWindow();
        // Clearing the field on Closed makes the next click build a fresh window rather than
        // activate a closed one.
        _componentLibraryWindow.Closed += (_, _) => _componentLibraryWindow = null;
        _componentLibraryWindow.Show();
    }

    private void CloseComponentLibraryWindow()
    {
        var window = _componentLibraryWindow;
        if (window is null)
        {
            return;
        }

        // The field is cleared before Close, so the Closed handler that also nulls it has no
        // effect and nothing can reach the closing window through the field.
        _componentLibraryWindow = null;
        window.Close();
    }

    private static void AddThemeButton(Panel toolbar, string text, string themeId)
    {
        var button = new FxButton
        {
            Content = text,
            Size = GalvaRiaControlSize.Small,
            Variant = GalvaRiaButtonVariant.Normal
        };
        // The lambda captures this button's themeId, so each button applies its own theme.
        button.Click += (_, _) => ThemeManager.Current.SetTheme(themeId);
        toolbar.Children.Add(button);
    }

    /// <summary>
    /// Column indexes 0 to 5 must match the order CreateRowContent uses, or headings and values
    /// would not line up.
    /// </summary>
    private static Control BuildTableHeader()
    {
        var header = CreateRowGrid();
        header.Margin = new Thickness(0, 4, 0, 0);
        header.Children.Add(CreateHeaderCell("编号", 0));
        header.Children.Add(CreateHeaderCell("业务", 1));
        header.Children.Add(CreateHeaderCell("文件", 2));
        header.Children.Add(CreateHeaderCell("当前情况", 3));
        header.Children.Add(CreateHeaderCell("弹出时机", 4));
        header.Children.Add(CreateHeaderCell("操作", 5));
        return header;
    }

    private void RenderRows(StackPanel rowsHost, IReadOnlyList<PreviewEntry> entries)
    {
        // Clearing first makes a second render replace the rows instead of appending duplicates.
        rowsHost.Children.Clear();
        for (var index = 0; index < entries.Count; index++)
        {
            // Row numbers are one-based: the entry at index 0 is shown as 1.
            rowsHost.Children.Add(BuildRow(index + 1, entries[index]));
        }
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
        var row = CreateRowGrid();
        row.Children.Add(CreateValueCell(index.ToString(), 0, "Brush.TextSecondary"));
        row.Children.Add(CreateValueCell(entry.Business, 1, "Brush.TextPrimary"));
        row.Children.Add(CreateValueCell(entry.FilePath, 2, "Brush.TextSecondary"));
        row.Children.Add(CreateValueCell(entry.CurrentState, 3, "Brush.TextPrimary"));
        row.Children.Add(CreateValueCell(entry.TriggerScenario, 4, "Brush.TextSecondary"));

        var actionButton = new FxButton
        {
            Content = "打开预览",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Small,
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 96
        };
        // Any failure is caught inside HandleOpenPreviewAsync, so this async handler does not
        // throw.
        actionButton.Click += async (_, _) => await HandleOpenPreviewAsync(entry);
        Grid.SetColumn(actionButton, 5);
        row.Children.Add(actionButton);
        return row;
    }

    /// <summary>
    /// Reports progress in the secondary color, success in the success color and failure in the
    /// error color, naming the entry only by file name: src/A/B.cs is shown as B.cs.
    /// </summary>
    private async Task HandleOpenPreviewAsync(PreviewEntry entry)
    {
        try
        {
            SetStatus("正在打开：" + Path.GetFileName(entry.FilePath), "Brush.TextSecondary");
            await entry.OpenAsync();
            // Success is reported only after OpenAsync completes without throwing.
            SetStatus("已触发预览：" + Path.GetFileName(entry.FilePath), "Brush.StatusSuccess100");
        }
        catch (Exception ex)
        {
            GalvaRia.Logging.LogHelper.Quote.LogError($"[DialogPreviewWindow] Open preview failed. file={entry.FilePath}, error={ex}");
            SetStatus("打开失败：" + Path.GetFileName(entry.FilePath) + "，" + ex.Message, "Brush.StatusError100");
        }
    }

    /// <summary>
    /// Every status change goes through here so the text and its color key always change together.
    /// </summary>
    private void SetStatus(string text, string foregroundKey)
    {
        _statusText.Text = text;
        _statusText.SetForegroundKey(foregroundKey);
    }

    /// <summary>
    /// Combines the repository root with the full list from EnumerateCoverageEntries; the iterator
    /// runs only when BuildReport enumerates it.
    /// </summary>
    private VisualCoverageReport BuildCoverageReport()
    {
        var root = ResolveRepositoryRoot();
        return VisualCoverageRegistry.BuildReport(root, EnumerateCoverageEntries());
    }

    /// <summary>
    /// Yields three fixed entries for the inspection tools, then the records of each entry list,
    /// one category at a time, in the order below.
    /// </summary>
    private IEnumerable<VisualCoverageEntry> EnumerateCoverageEntries()
    {
        yield return new VisualCoverageEntry(
            "Product视觉巡检",
            "业务主题视觉巡检窗口",
            "src/GalvaRia.Product/Diagnostics/DialogPreviewWindow.cs",
            "覆盖清单、基础控件、业务页面、Widget、一级页面、弹窗和空状态总入口",
            "标题栏调试码 finnexdebugcodepreview",
            isCaptureTarget: true);

        yield return new VisualCoverageEntry(
            "基础控件巡检",
            "GalvaRia.UI 基础控件矩阵",
            "src/GalvaRia.UI/Controls/Diagnostics/GalvaRiaUiFoundationInspectionPanel.cs",
            "按钮、输入、选择、表格、反馈和浮层基础控件矩阵",
            "Product 视觉巡检窗口默认页签",
            isCaptureTarget: true);

        yield return new VisualCoverageEntry(
            "组件库/Token工作台",
            "组件库工作台",
            "src/GalvaRia.CompositeControl/ComponentLibrary",
            "颜色、字体、图标、组件 token，以及 hover、Popup、Popover、Tooltip 状态矩阵",
            "Product 视觉巡检窗口打开组件库后逐项悬停，并打开预览浮层和菜单",
            isCaptureTarget: true);

        foreach (var item in ToCoverageEntries("业务页面巡检", _businessEntries))
        {
            yield return item;
        }

        foreach (var item in ToCoverageEntries("Widget实例巡检", _widgetEntries))
        {
            yield return item;
        }

        foreach (var item in ToCoverageEntries("一级页面状态", _pageStateEntries))
        {
            yield return item;
        }

        foreach (var item in ToCoverageEntries("待优化弹窗", _pendingEntries))
        {
            yield return item;
        }

        foreach (var item in ToCoverageEntries("已迁移 Modal", _modalEntries))
        {
            yield return item;
        }

        foreach (var item in ToCoverageEntries("非Modal", _nonModalEntries))
        {
            yield return item;
        }

        foreach (var item in ToCoverageEntries("空状态预览", _emptyStateEntries))
        {
            yield return item;
        }
    }

    /// <summary>
    /// Makes one record per entry, plus a second record for the entry's widget key when it has one.
    /// </summary>
    private static IEnumerable<VisualCoverageEntry> ToCoverageEntries(string category, IEnumerable<PreviewEntry> entries)
    {
        foreach (var entry in entries)
        {
            // An entry counts as a capture target when it has capture content or a capture window
            // factory; the widget-key record gets the same flag.
            var isCaptureTarget = entry.CaptureContent is not null || entry.CreateCaptureWindowAsync is not null;
            yield return new VisualCoverageEntry(
                category,
                entry.Business,
                entry.FilePath,
                entry.CurrentState,
                entry.TriggerScenario,
                isCaptureTarget);
            // An entry whose FilePath is src/X.cs and whose CoveredWidgetKey is K yields a second
            // record with the path "WidgetKey: K"; entries whose path already starts with
            // WidgetKey: get no second record, which would only repeat the key.
            if (!string.IsNullOrEmpty(entry.CoveredWidgetKey) &&
                !entry.FilePath.StartsWith("WidgetKey:", StringComparison.OrdinalIgnoreCase))
            {
                yield return new VisualCoverageEntry(
                    category,
                    entry.Business,
                    "WidgetKey: " + entry.CoveredWidgetKey,
                    entry.CurrentState,
                    entry.TriggerScenario,
                    isCaptureTarget);
            }
        }
    }

    /// <summary>
    /// Returns a delegate, so the window is created only when a preview is opened; it is then shown
    /// as a dialog owned by this window.
    /// </summary>
    private Func<Task> OpenOwnedDialog(Func<Task<Window>> createWindowAsync)
    {
        return async () =>
        {
            var window = await createWindowAsync();
            await GalvaRiaWindow.ShowOwnedDialogAsync(window, this, null);
        };
    }

    /// <summary>
    /// Like OpenOwnedDialog, defers window creation until the returned delegate runs.
    /// </summary>
    private Func<Task> OpenDetachedModeless(Func<Task<Window>> createWindowAsync)
    {
        return async () =>
        {
            var window = await createWindowAsync();
            // Only GalvaRiaWindow supports detached modeless display. Any other window is shown
            // plainly, with no owner.
            if (window is GalvaRiaWindow galvaRiaWindow)
            {
                galvaRiaWindow.ShowDetachedModeless(this);
            }
            else
            {
                window.Show();
            }
        };
    }

    /// <summary>
    /// Builds the login view with no-op commands so it renders without a working login flow; busy
    /// fills in a saved account and password length and shows the gate's busy state.
    /// </summary>
    private static Task<Window> CreateAiLoginDesignWindowAsync(bool busy)
    {
        var view = new GalvaRia.Product.Login.AiLoginView();
        view.DataContext = new
        {
            LoginCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() => { }),
            NavigateCommand = new CommunityToolkit.Mvvm.Input.RelayCommand<string>(_ => { })
        };
        if (busy)
        {
            view.ApplyPreferences(new GalvaRia.Product.Login.AiLoginPreferences
            {
                Account = "design-preview",
                RememberPassword = true,
                SavedPasswordLength = 12
            });
        }

        // Input is enabled exactly when busy is false, so the two previews show the idle and busy
        // states.
        view.UpdateState(enabled: !busy, gateBusy: busy, gateText: string.Empty, shake: false);
        var window = new GalvaRiaWindow(
            string.Empty,
            null,
            960,
            600,
            false,
            GalvaRiaWindowCloseMode.HideAndMinimize,
            true,
            false,
            null)
        {
            WindowContent = view,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ShowMaximizeButton = false,
            ExtendClientAreaToDecorationsHint = true,
            ExtendClientAreaTitleBarHeightHint = 37,
            WindowDecorations = WindowDecorations.Full
        };
        // Clears the password on Closed so the preview leaves no password in the view.
        window.Closed += (_, _) => view.ClearPassword();
        return Task.FromResult<Window>(window);
    }

    /// <summary>
    /// Opens the settings window with the field catalog, no saved selections and a save callback
    /// that always reports success.
    /// </summary>
    private static Task<Window> CreateQuoteHeaderSettingsPreviewAsync()
    {
        return Task.FromResult<Window>(new GalvaRia.Product.Pages.QuoteHeaderSettingsWindow(
            GalvaRia.Product.Pages.QuoteHeaderFieldCatalog.Options,
            new Dictionary<string, string[]>(),
            _ => Task.FromResult(true)));
    }
}
