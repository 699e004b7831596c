/*
 * Captures theme-gallery screenshots as PNG files. For each theme in _captureThemes it switches
 * the theme and renders every preview tab, page-state detail and Widget detail into this window's
 * content, then opens each registered preview window and saves it through the same
 * RenderVisualToFile path. CaptureThemeGalleryAsync drives the run: it clears old PNGs and the
 * completion marker, writes a coverage report, loops the themes, then writes capture-complete.json
 * with counts. It restores the original theme and normal content in a finally block. Content pages
 * share this window's WindowContent, so they are captured one at a time, each followed by
 * WaitForCaptureLayoutAsync before rendering.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Http;
using GalvaRia.Logging;
using GalvaRia.Product.LoginBox;
using GalvaRia.UI;
using GalvaRia.Util;
using Avalonia.Media.Imaging;
using System.Text.Json;
using GalvaRia.Model;
using GalvaRia.Interface;
using GalvaRia.Business;
using GalvaRia.CompositeControl;

namespace GalvaRia.Product.Diagnostics
{
    internal sealed partial class DialogPreviewWindow : GalvaRia.UI.GalvaRiaWindow
    {
        /// <summary>
        /// Opens each registered preview window in turn, waits for layout, saves it as
        /// "{theme}-{group}-{business}.png" under windowDirectory, and returns the success and
        /// failure counts. A null window or any exception adds a failure and the loop moves on to
        /// the next entry, so one broken window does not stop the batch.
        /// </summary>
        private async Task<(int CapturedCount, int FailedCount)> CaptureRegisteredWindowsAsync(
            string windowDirectory, string themeName)
        {
            var pages = BuildRegisteredWindowCapturePages();
            int capturedCount = 0;
            int failedCount = 0;

            foreach (var (groupName, businessName, createCaptureWindowAsync) in pages)
            {
                // Index 0 only matters for a blank name, which would become "tab-01". For example,
                // theme "dark", group "modal" and business "A B" give "dark-modal-a-b.png"; the
                // theme name itself is not normalized.
                string fileName = $"{themeName}-{NormalizeCaptureName(groupName, 0)}-{NormalizeCaptureName(businessName, 0)}.png";
                string filePath = Path.Combine(windowDirectory, fileName);

                try
                {
                    SetStatus($"正在逐窗口截图：[{groupName}] {businessName} ({themeName})", "Brush.TextBrand");
                    var captureWindow = await createCaptureWindowAsync();
                    if (captureWindow == null)
                    {
                        LogHelper.Quote.LogError($"[DialogPreviewWindow] Capture window skipped because window is null. group={groupName}, business={businessName}");
                        failedCount++;
                        continue;
                    }

                    try
                    {
                        // Without this wait the freshly opened window may not be measured yet, so
                        // its content would have zero bounds and the capture would fall back to
                        // the window or default size.
                        await WaitForCaptureLayoutAsync();
                        CaptureWindowVisual(captureWindow, filePath);
                        capturedCount++;
                    }
                    finally
                    {
                        // Closing happens in finally so a failed render still closes the preview
                        // window before the next one opens; the close result comes from
                        // CreateDetachedCaptureResult for that window.
                        captureWindow.Close(CreateDetachedCaptureResult(captureWindow));
                    }
                }
                catch (Exception ex)
                {
                    failedCount++;
                    LogHelper.Quote.LogError($"[DialogPreviewWindow] Capture window failed. group={groupName}, business={businessName}, file={fileName}, error={ex}");
                }
            }

            return (capturedCount, failedCount);
        }

        /// <summary>
        /// Only top-level .png files are removed, so stale screenshots from an earlier run do not
        /// mix with the new set; subdirectories and JSON files are left alone.
        /// </summary>
        private static void DeleteExistingCapturePngs(string directory)
        {
            foreach (var file in Directory.EnumerateFiles(directory, "*.png", SearchOption.TopDirectoryOnly))
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Fixed tab order; each tab's position is the index handed to NormalizeCaptureName, which
        /// only shows up in the file name when a tab name is blank. Each entry is a factory, so a
        /// fresh control is built for every theme rather than reusing one instance.
        /// </summary>
        private IReadOnlyList<(string TabName, Func<Control> CreateContent)> BuildCapturePages()
        {
            return
            [
                ("基础控件巡检", () => new GalvaRiaUiFoundationGalleryPanel()),
                ("覆盖清单", BuildCoverageDashboard),
                ("业务页面巡检", () => CreatePreviewCaptureContent(_businessEntries, "这里收敛用户最直观看到的业务主界面、业务窗和高频 Widget 预览入口，切换主题后可逐项打开真实窗口验证。")),
                ("Widget实例巡检", () => CreatePreviewCaptureContent(_widgetEntries, "这里按工具箱可添加的 WidgetKey 创建真实 Widget 实例，帮助在 Product 层直接检查每个业务组件的主题表现。")),
                ("一级页面状态", () => CreatePreviewCaptureContent(_pageStateEntries, "这里逐项打开真实一级页面和真实交互组件实例，可直接悬停、点击验证交互态。")),
                ("待优化弹窗", () => CreatePreviewCaptureContent(_pendingEntries, "这里保留尚未迁入 ModalDialog 通用体系、或当前仍属于旧弹窗口径的项目。")),
                ("已迁移 Modal", () => CreatePreviewCaptureContent(_modalEntries, "这里集中展示已经接入 GalvaRiaModalDialogWindow 通用 content/footer 体系，且本身仍属于模态弹窗的项目。")),
                ("非Modal", () => CreatePreviewCaptureContent(_nonModalEntries, "这里收敛本身就不该按模态弹窗治理的独立业务窗；优先以 mac 左上角关闭按钮语义为准。")),
                ("空状态预览", () => CreatePreviewCaptureContent(_emptyStateEntries, "点击「打开预览」可直接弹出对应 UI 窗口，并强制进入空数据状态以验证 GalvaRiaEmptyStatePanel 的实际渲染效果。"))
            ];
        }

        /// <summary>
        /// Only page-state entries that supply CaptureContent become detail pages; the label prefix
        /// keeps each business name grouped in its file name.
        /// </summary>
        private IReadOnlyList<(string TabName, Func<Control> CreateContent)> BuildPageStateDetailCapturePages()
        {
            return _pageStateEntries
                .Where(entry => entry.CaptureContent != null)
                .Select(entry => ($"一级页面状态-{entry.Business}", entry.CaptureContent!))
                .ToList();
        }

        /// <summary>
        /// Same filter as the page-state details: Widget entries without CaptureContent are
        /// skipped, and names get a "Widget-" prefix.
        /// </summary>
        private IReadOnlyList<(string TabName, Func<Control> CreateContent)> BuildWidgetDetailCapturePages()
        {
            return _widgetEntries
                .Where(entry => entry.CaptureContent != null)
                .Select(entry => ($"Widget-{entry.Business}", entry.CaptureContent!))
                .ToList();
        }

        /// <summary>
        /// Builds a fixed sample form from the shared helpers below; every color and size resolves
        /// through theme keys, so the same content renders differently after each theme switch.
        /// </summary>
        private static Avalonia.Controls.Control BuildSettingsPreviewContent()
        {
            var panel = new FxStackPanel
            {
                Spacing = 12,
                Children =
                {
                    CreateSectionTitle("交易设置样本"),
                    CreateMutedText("该内容用于预览交易设置弹窗壳的滚动区、底部按钮和表单控件在不同主题下的表现。"),
                    CreateTokenBox("默认下单手数", "1"),
                    CreateTokenBox("价格超价跳数", "2"),
                    CreateStatePill("禁用项", "未登录交易时不可编辑", "Brush.TextDisable")
                }
            };
            return panel;
        }

        /// <summary>
        /// Awaiting an empty action at Render priority lets the dispatcher run the work queued
        /// ahead of it, such as layout and render, before continuing. The extra 180 ms gives later
        /// updates time to settle before the bitmap is taken.
        /// </summary>
        private async Task WaitForCaptureLayoutAsync()
        {
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
            await Task.Delay(180);
        }

        /// <summary>
        /// Prefers this window's content when it already has a positive width and height, otherwise
        /// the whole window; PreviewWindowWidth and PreviewWindowHeight are the fallback size if
        /// the chosen visual still has no usable bounds.
        /// </summary>
        private void CaptureWindow(string filePath)
        {
            Avalonia.Visual? captureTarget = Content as Avalonia.Visual;
            if (captureTarget == null || captureTarget.Bounds.Width <= 0 || captureTarget.Bounds.Height <= 0)
            {
                captureTarget = this;
            }

            RenderVisualToFile(captureTarget, filePath, new Size(PreviewWindowWidth, PreviewWindowHeight));
        }

        /// <summary>
        /// Same choice as CaptureWindow, but for an external window. An unset (NaN) or sub-1 width
        /// or height falls back to 800 or 600 per dimension, e.g. Width NaN and Height 500 give an
        /// 800 x 500 fallback.
        /// </summary>
        private static void CaptureWindowVisual(Avalonia.Controls.Window window, string filePath)
        {
            var captureTarget = window.Content as Avalonia.Visual;
            if (captureTarget == null || captureTarget.Bounds.Width <= 0 || captureTarget.Bounds.Height <= 0)
            {
                captureTarget = window;
            }

            var fallbackSize = new Size(
                double.IsNaN(window.Width) || window.Width < 1 ? 800 : window.Width,
                double.IsNaN(window.Height) || window.Height < 1 ? 600 : window.Height);

            RenderVisualToFile(captureTarget, filePath, fallbackSize);
        }

        /// <summary>
        /// If either bound is under 1, the whole fallback size replaces both. The bitmap is at 96
        /// DPI, so one layout unit maps to one pixel, and sizes are rounded up: bounds 640.3 x 480
        /// give a 641 x 480 PNG.
        /// </summary>
        private static void RenderVisualToFile(Avalonia.Visual captureTarget, string filePath, Size fallbackSize)
        {
            var bounds = captureTarget.Bounds.Size;
            if (bounds.Width < 1 || bounds.Height < 1)
            {
                bounds = fallbackSize;
            }

            using var bitmap = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(bounds.Width), (int)Math.Ceiling(bounds.Height)),
                new Vector(96, 96));
            bitmap.Render(captureTarget);
            bitmap.Save(filePath);
        }

        /// <summary>
        /// Blank names become "tab-" plus the 1-based index padded to two digits (index 4 gives
        /// "tab-05"). Spaces and slashes become hyphens and the result is lower-cased, so "已迁移
        /// Modal" becomes "已迁移-modal".
        /// </summary>
        private static string NormalizeCaptureName(string raw, int index)
        {
            var value = string.IsNullOrWhiteSpace(raw) ? $"tab-{index + 1:00}" : raw;
            return value.Replace(" ", "-", StringComparison.Ordinal)
                        .Replace("/", "-", StringComparison.Ordinal)
                        .Replace("Modal", "modal", StringComparison.Ordinal)
                        .ToLowerInvariant();
        }

        /// <summary>
        /// Walks up from the application base directory and returns the first ancestor containing a
        /// .git or src folder. If none matches up to the root, it uses the current working
        /// directory.
        /// </summary>
        private static string ResolveRepositoryRoot()
        {
            var current = new DirectoryInfo(AppContext.BaseDirectory);
            while (current != null)
            {
                if (Directory.Exists(Path.Combine(current.FullName, ".git")) ||
                    Directory.Exists(Path.Combine(current.FullName, "src")))
                {
                    return current.FullName;
                }

                current = current.Parent;
            }

            return Environment.CurrentDirectory;
        }


        /// <summary>
        /// Header layout: the title and a "主题巡检" pill share one horizontal row, with the subtitle
        /// as muted text beneath it.
        /// </summary>
        private static Control BuildPreviewHeader(string title, string subtitle, string badge)
        {
            var panel = new FxStackPanel { Spacing = 6, Margin = new Thickness(12) };
            var row = new FxStackPanel { Orientation = Orientation.Horizontal, Spacing = 10, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(CreateSectionTitle(title));
            row.Children.Add(CreateStatePill(badge, "主题巡检", "Brush.TextBrand"));
            panel.Children.Add(row);
            panel.Children.Add(CreateMutedText(subtitle));
            return panel;
        }

        /// <summary>
        /// Font size and foreground are set by theme keys rather than fixed values, so the text
        /// follows theme switches during capture.
        /// </summary>
        private static FxTextBlock CreateSectionTitle(string text)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            GalvaRia.UI.TextBlockExtension.SetFontSizeKey(textBlock, GalvaRia.UI.FontKeys.Normal);
            GalvaRia.UI.TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextPrimary");
            return textBlock;
        }

        /// <summary>
        /// Same as CreateSectionTitle but with the smaller font key and secondary text brush.
        /// </summary>
        private static FxTextBlock CreateMutedText(string text)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap
            };
            GalvaRia.UI.TextBlockExtension.SetFontSizeKey(textBlock, GalvaRia.UI.FontKeys.Smaller);
            GalvaRia.UI.TextBlockExtension.SetForegroundKey(textBlock, "Brush.TextSecondary");
            return textBlock;
        }

        /// <summary>
        /// Label on top, then the value inside a themed, rounded border, imitating a read-only
        /// input field.
        /// </summary>
        private static Control CreateTokenBox(string label, string value)
        {
            var panel = new FxStackPanel { Spacing = 4 };
            panel.Children.Add(CreateMutedText(label));
            var border = new FxBorder
            {
                Padding = new Thickness(12, 9),
                Child = CreateMutedText(value)
            };
            GalvaRia.UI.BorderExtension.SetBackgroundKey(border, "Brush.SurfaceQuaternary");
            GalvaRia.UI.BorderExtension.SetBorderBrushKey(border, "Brush.Border12");
            GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(border, GalvaRia.UI.ComponentMetricKeys.RadiusSm);
            panel.Children.Add(border);
            return panel;
        }

        /// <summary>
        /// Renders "label：value" in a small bordered pill; left alignment keeps the border sized to
        /// the text instead of stretching across the parent.
        /// </summary>
        private static Control CreateStatePill(string label, string value, string foregroundKey)
        {
            var text = new FxTextBlock { Text = $"{label}：{value}" };
            GalvaRia.UI.TextBlockExtension.SetFontSizeKey(text, GalvaRia.UI.FontKeys.Smaller);
            GalvaRia.UI.TextBlockExtension.SetForegroundKey(text, foregroundKey);
            var border = new FxBorder
            {
                Padding = new Thickness(8, 4),
                HorizontalAlignment = HorizontalAlignment.Left,
                Child = text
            };
            GalvaRia.UI.BorderExtension.SetBackgroundKey(border, "Brush.SurfaceTertiary");
            GalvaRia.UI.BorderExtension.SetBorderBrushKey(border, "Brush.Border04");
            GalvaRia.UI.ThemeMetricExtension.SetCornerRadiusMetric(border, GalvaRia.UI.ComponentMetricKeys.RadiusSm);
            return border;
        }

        /// <summary>
        /// The completion marker is deleted first and written only after every theme finishes, so
        /// its presence shows a full run ended. An exception from a main tab capture is not caught
        /// here, so it ends the run without a marker, while the finally block still restores the
        /// theme.
        /// </summary>
        public async Task CaptureThemeGalleryAsync(string outputDirectory)
        {
            Directory.CreateDirectory(outputDirectory);
            var completionPath = Path.Combine(outputDirectory, "capture-complete.json");
            if (File.Exists(completionPath))
            {
                File.Delete(completionPath);
            }

            DeleteExistingCapturePngs(outputDirectory);
            VisualCoverageRegistry.SaveReport(BuildCoverageReport(), Path.Combine(outputDirectory, "coverage-report.json"));

            // Saved before any theme switch so the finally block can put the user's theme back.
            var originalThemeId = ThemeManager.Current.CurrentThemeId;
            var capturePages = BuildCapturePages();
            var pageStateDetailPages = BuildPageStateDetailCapturePages();
            var widgetDetailPages = BuildWidgetDetailCapturePages();
            var pageStateDetailDirectory = Path.Combine(outputDirectory, "page-state-details");
            Directory.CreateDirectory(pageStateDetailDirectory);
            DeleteExistingCapturePngs(pageStateDetailDirectory);
            var widgetDetailDirectory = Path.Combine(outputDirectory, "widget-details");
            Directory.CreateDirectory(widgetDetailDirectory);
            DeleteExistingCapturePngs(widgetDetailDirectory);
            var windowDirectory = Path.Combine(outputDirectory, "windows");
            Directory.CreateDirectory(windowDirectory);
            DeleteExistingCapturePngs(windowDirectory);
            int capturedWindows = 0;
            int failedWindows = 0;

            try
            {
                // Per theme, the order is main tabs, page-state details, Widget details, then real
                // windows. Only the detail and window captures catch their own errors.
                foreach (var (themeId, themeName) in _captureThemes)
                {
                    ThemeManager.Current.SetTheme(themeId);

                    for (int tabIndex = 0; tabIndex < capturePages.Count; tabIndex++)
                    {
                        var (tabName, createContent) = capturePages[tabIndex];
                        // File names are "{theme}-{normalized tab}.png" directly in
                        // outputDirectory; detail pages use the same pattern in their own
                        // subfolders.
                        var fileName = $"{themeName}-{NormalizeCaptureName(tabName, tabIndex)}.png";
                        var filePath = Path.Combine(outputDirectory, fileName);
                        await CaptureContentPageAsync(createContent, filePath);
                    }

                    for (int tabIndex = 0; tabIndex < pageStateDetailPages.Count; tabIndex++)
                    {
                        var (tabName, createContent) = pageStateDetailPages[tabIndex];
                        var fileName = $"{themeName}-{NormalizeCaptureName(tabName, tabIndex)}.png";
                        var filePath = Path.Combine(pageStateDetailDirectory, fileName);
                        try
                        {
                            await CaptureContentPageAsync(createContent, filePath);
                        }
                        catch (Exception ex)
                        {
                            // Detail-page failures are added to failedWindows, so the reported
                            // failure total covers detail pages as well as real windows.
                            failedWindows++;
                            LogHelper.Quote.LogError($"[DialogPreviewWindow] Capture page-state detail failed. page={tabName}, theme={themeName}, error={ex}");
                        }
                    }

                    for (int tabIndex = 0; tabIndex < widgetDetailPages.Count; tabIndex++)
                    {
                        var (tabName, createContent) = widgetDetailPages[tabIndex];
                        var fileName = $"{themeName}-{NormalizeCaptureName(tabName, tabIndex)}.png";
                        var filePath = Path.Combine(widgetDetailDirectory, fileName);
                        try
                        {
                            await CaptureContentPageAsync(createContent, filePath);
                        }
                        catch (Exception ex)
                        {
                            failedWindows++;
                            LogHelper.Quote.LogError($"[DialogPreviewWindow] Capture widget detail failed. widget={tabName}, theme={themeName}, error={ex}");
                        }
                    }

                    var (windowsCaptured, windowsFailed) = await CaptureRegisteredWindowsAsync(windowDirectory, themeName);
                    capturedWindows += windowsCaptured;
                    failedWindows += windowsFailed;
                    // A full collection, a wait for finalizers, then a second collection runs once
                    // per theme, so objects left by closed windows and detached content are
                    // reclaimed before the next theme starts.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }

                // Tab and detail totals are computed as page count times theme count, while the
                // real-window total is the success count returned by
                // CaptureRegisteredWindowsAsync.
                var failureNote = failedWindows == 0 ? string.Empty : $"，失败 {failedWindows} 个（详见日志）";
                SetStatus($"批量截图完成：{outputDirectory}（页签 {capturePages.Count * _captureThemes.Count} 张，页面状态细项 {pageStateDetailPages.Count * _captureThemes.Count} 张，Widget 细项 {widgetDetailPages.Count * _captureThemes.Count} 张，真实窗口 {capturedWindows} 张{failureNote}）", failedWindows == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100");
                JsonHelper.SaveJsonFileAllType(
                    new GalleryCaptureCompletion(
                        DateTimeOffset.Now,
                        capturePages.Count * _captureThemes.Count,
                        pageStateDetailPages.Count * _captureThemes.Count,
                        widgetDetailPages.Count * _captureThemes.Count,
                        capturedWindows,
                        failedWindows),
                    completionPath);
            }
            finally
            {
                // Runs even after a failure: restores the original theme, rebuilds the normal
                // window content, and waits for it to lay out.
                ThemeManager.Current.SetTheme(originalThemeId);
                WindowContent = BuildContent();
                await WaitForCaptureLayoutAsync();
            }
        }

        /// <summary>
        /// The content is created before the try, so if the factory throws there is nothing to
        /// clear. Afterwards WindowContent is emptied and disposable content is disposed, so the
        /// next page starts from an empty window.
        /// </summary>
        private async Task CaptureContentPageAsync(Func<Control> createContent, string filePath)
        {
            Control content = createContent();
            try
            {
                WindowContent = BuildCaptureContent(content);
                await WaitForCaptureLayoutAsync();
                CaptureWindow(filePath);
            }
            finally
            {
                WindowContent = null;
                if (content is IDisposable disposable)
                    disposable.Dispose();
            }
        }

        /// <summary>
        /// Flattens the five entry groups into one ordered list, skipping entries without a
        /// capture-window factory. The group label here becomes the middle part of each window file
        /// name. Widget and page-state entries are not part of this list; they are captured as
        /// content pages instead.
        /// </summary>
        private IReadOnlyList<(string GroupName, string BusinessName, Func<Task<Avalonia.Controls.Window>> CreateCaptureWindowAsync)> BuildRegisteredWindowCapturePages()
        {
            var groups = new[]
            {
                ("business", (IReadOnlyList<PreviewEntry>)_businessEntries),
                ("pending", (IReadOnlyList<PreviewEntry>)_pendingEntries),
                ("modal", (IReadOnlyList<PreviewEntry>)_modalEntries),
                ("nonmodal", (IReadOnlyList<PreviewEntry>)_nonModalEntries),
                ("emptystate", (IReadOnlyList<PreviewEntry>)_emptyStateEntries)
            };

            var pages = new List<(string GroupName, string BusinessName, Func<Task<Avalonia.Controls.Window>> CreateCaptureWindowAsync)>();
            foreach (var (groupName, entries) in groups)
            {
                foreach (var entry in entries)
                {
                    if (entry.CreateCaptureWindowAsync == null)
                        continue;

                    pages.Add((groupName, entry.Business, entry.CreateCaptureWindowAsync));
                }
            }

            return pages;
        }


        /// <summary>
        /// Each dialog entry passes the same factory to OpenOwnedDialog for the interactive preview
        /// and as its capture factory, so both open the same window. The global-exception entry
        /// uses a separate show action for preview and its own factory for capture.
        /// </summary>
        private IReadOnlyList<PreviewEntry> BuildPendingPreviewEntries()
        {
            return new List<PreviewEntry>
            {
                new("登录错误提示", "src/GalvaRia.Product/LoginBox/LoginMessageWindow.cs", "LoginMessageWindow + GalvaRiaWindow + ShowDialog", "登录失败需要提示错误码和解决方法时弹出", OpenOwnedDialog(CreateLoginMessageWindowAsync), null, CreateLoginMessageWindowAsync),
                new("期权排行筛选", "src/GalvaRia.Product/Pages/Market/OptionRankFilter/OptionRankFilterWindow.cs", "GalvaRiaWindow + ShowDialog", "期权排行页点击筛选时弹出", OpenOwnedDialog(CreateOptionRankFilterWindowAsync), null, CreateOptionRankFilterWindowAsync),
                new("全局异常对话框", "src/GalvaRia.Desktop/GlobalExceptionDialog.cs", "GalvaRiaDialogWindow", "客户端捕获未处理异常并需要用户确认时弹出", ShowGlobalExceptionPreviewAsync, null, CreateGlobalExceptionWindowAsync)
            };
        }
    }
}
