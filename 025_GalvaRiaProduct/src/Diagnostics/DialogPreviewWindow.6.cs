/*
 * Renders the diagnostics preview window's pages, detail pages and registered windows to PNG files
 * once per capture theme, then writes a completion JSON beside them. CaptureThemeGalleryAsync
 * clears old output and writes the coverage report. It then switches the theme and sends each page
 * factory through CaptureContentPageAsync, which swaps WindowContent, waits for layout and renders
 * through CaptureWindow and RenderVisualToFile. WindowContent and the current theme are shared
 * state across all captures, and the finally block restores both after the run. The remaining
 * helpers build the page lists, normalize file names, find the repository root and build the
 * pending dialog entries.
 */
using GalvaRia.App.Feature.Widget;
using GalvaRia.Apps;
using GalvaRia.AssetInspector.Feature;
using GalvaRia.Business;
using GalvaRia.Chart;
using GalvaRia.Chart.Time.Profile;
using GalvaRia.CPP.Client.Feature.MessageService;
using GalvaRia.Desktop;
using GalvaRia.Entity;
using GalvaRia.Entity.Trade;
using GalvaRia.EventBus.EventData;
using GalvaRia.FileBrowser.Feature;
using GalvaRia.FlowStatistics.Feature;
using GalvaRia.Global.Infrastructure;
using GalvaRia.Global.Models.App;
using GalvaRia.Logging;
using GalvaRia.Test.App.Feature;
using GalvaRia.Theme;
using GalvaRia.Model;
using GalvaRia.Overview.Feature.MarketDistribution;
using GalvaRia.Overview.Feature.MarketHistory;
using GalvaRia.Overview.Feature.MarketHotspots;
using GalvaRia.Overview.Feature.MarketNews;
using GalvaRia.Overview.Feature.MarketOverview;
using GalvaRia.Overview.Feature.MarketSentiment;
using GalvaRia.Overview.Feature.MarketTrading;
using GalvaRia.Overview.Feature.MarketTrend;
using GalvaRia.Product.Login;
using GalvaRia.Product.Services;
using GalvaRia.Product.Shared;
using GalvaRia.Product.Stock;
using GalvaRia.Product.Theme;
using GalvaRia.Project.Behavior;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.UI.Dialogs;
using GalvaRia.UI.Framework.Assets;
using GalvaRia.UI.Framework.IO;
using GalvaRia.UI.Framework.Windowing;
using GalvaRia.UI.Impl;
using GalvaRia.UI.Widget;
using GalvaRia.Util;
using System.Text.Json;
using Avalonia.Layout;
using Avalonia.VisualTree;
using GalvaRia.Assets.Feature;
using GalvaRia.Chart.Analysis.Feature.PricePosition;
using GalvaRia.Chart.Feature;
using GalvaRia.Chart.Qote.Feature.PersonalTradingViewer;
using GalvaRia.Global.Framework.FontIcon;
using GalvaRia.IO;
using GalvaRia.Logging;
using GalvaRia.MessageService.Feature;
using GalvaRia.Mobile.Feature;
using GalvaRia.Mobile.Feature.Interaction;
using GalvaRia.Mobile.Feature.MobileInteractionGuard;
using GalvaRia.OptionInspector.Feature;
using GalvaRia.Order.Feature;
using GalvaRia.Order.Feature.OrderEntry;
using GalvaRia.Order.Feature.TradePanel;
using GalvaRia.Overview.Feature.MarketAnalysis;
using GalvaRia.ProductNotification.Framework.Designer;
using GalvaRia.ProductRiskWarning.Feature;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalvaRia.Product.Feature;
using GalvaRia.Product.MainWindow;
using GalvaRia.Quote.Feature;
using GalvaRia.RawCacheInspector.Feature;
using GalvaRia.Screener;
using GalvaRia.Screener.Feature;
using GalvaRia.SeatInspector.Feature;
using GalvaRia.SectorNetwork.Feature;
using GalvaRia.ServiceBase;
using GalvaRia.SingleContractDetailsModule.Feature;
using GalvaRia.SpecCache.Feature;
using GalvaRia.Stock.Feature;
using GalvaRia.Stock.Feature.CompanyOverview;
using GalvaRia.Strategy.Feature;
using GalvaRia.Strategy.Feature.HistorySignalRecord;
using GalvaRia.StrategyStatistics.Feature;
using GalvaRia.StrategyStatistics.Feature.StrategyRiskStatistics;
using GalvaRia.TradeEventMonitor.Feature;
using GalvaRia.UI.AI;
using GalvaRia.UI.Avalonia;
using GalvaRia.UI.Avalonia.Controls;
using GalvaRia.UI.Avalonia.Controls.Charts;
using GalvaRia.UI.Avalonia.Controls.DataDisplay;
using GalvaRia.UI.Avalonia.Controls.Feedback;
using GalvaRia.UI.Avalonia.Controls.Indicators;
using GalvaRia.UI.Avalonia.Controls.Indicators.Charts;
using GalvaRia.UI.Avalonia.Controls.Navigation;
using GalvaRia.UI.Avalonia.Controls.Time;
using GalvaRia.UI.Avalonia.Controls.Trading;
using GalvaRia.UI.Avalonia.Framework.Windowing;
using GalvaRia.UI.Controls.Charts;
using GalvaRia.UI.Controls.Charts.Analysis;
using GalvaRia.UI.Controls.Overviews;
using GalvaRia.UI.Controls.Subviews;
using GalvaRia.UI.Framework.Notification;
using GalvaRia.UI.Framework.Windowing.Opening;
using GalvaRia.UI.Option;
using GalvaRia.UI.Popups.Controls;
using GalvaRia.UI.Trade.Controls.PositionManagement.PositionManagementSingleContract;
using GalvaRia.UI.Trade.PositionManagement.Controls.PositionManagementSingleContract;
using GalvaRia.UI.Trade.PositionManagement.PositionManagementSingleContract;
using GalvaRia.UserSystem.AccountManagement.Feature;
using GalvaRia.UserSystem.BrokerManagement.Feature;
using GalvaRia.UserSystem.RiskManagement.Feature;
using GalvaRia.UserSystem.SubAccountManagement.Feature;
using GalvaRia.UserSystem.UserManagement.Feature;
using GalvaRia.Util;
using GalvaRia.WarningCenter.Feature;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using GalvaRia.Extensions.Feature.DeepPrintCompressor.Window.Preview.StockInfo;
using GalvaRia.Global.Extensions;
using GalvaRia.Mobile.Feature.Interaction.SimpleSoftKeyboard;
using GalvaRia.MyTradingData.Feature.Conversion;
using GalvaRia.Stock.Feature.SectorRotation;
using GalvaRia.Strategy.Feature.Indicators;
using GalvaRia.Strategy.Feature.Indicators.CapitalFlow;
using GalvaRia.UI.Controls.CompositeControl.Feedback;
using GalvaRia.UI.Framework.Config;
using GalvaRia.UI.Framework.Overlay;
using GalvaRia.UI.Framework.Windowing.Popups;
using GalvaRia.UI.Popups;
using SimIfV3 = GalvaRia.Product.Services.SimIfDeveloperWindowV3;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    /// <summary>
    /// The completion file is deleted first and written only after every theme finishes, so its
    /// presence marks a finished run. A main-tab capture has no catch, so an exception there ends
    /// the run without the file, though the finally block still restores the theme.
    /// </summary>
    public async Task CaptureThemeGalleryAsync(string outputDirectory)
    {
        // CreateDirectory does nothing if the folder already exists, so reruns into the same
        // folder are fine.
        Directory.CreateDirectory(outputDirectory);
        var completionPath = Path.Combine(outputDirectory, "capture-complete.json");
        if (File.Exists(completionPath))
            File.Delete(completionPath);
        // Old PNGs are removed so that screenshots of pages no longer in the lists cannot sit
        // beside the new ones; subfolders are cleared separately below.
        DeleteExistingCapturePngs(outputDirectory);

        // The coverage report is written before any capture, so it is present even when the run
        // later fails.
        VisualCoverageRegistry.SaveReport(BuildCoverageReport(), Path.Combine(outputDirectory, "coverage-report.json"));

        // Saved so the finally block can switch back to the theme the user had before the run.
        var originalThemeId = ThemeManager.Current.CurrentThemeId;
        // The page lists are built once and reused for every theme, so a given index maps to the
        // same file name under each theme.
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

        var capturedWindows = 0;
        var failedWindows = 0;

        try
        {
            foreach (var (themeId, themeName) in _captureThemes)
            {
                ThemeManager.Current.SetTheme(themeId);
                // No per-page try/catch here, unlike the two detail loops below: one failing main
                // tab aborts all remaining themes.
                for (var tabIndex = 0; tabIndex < capturePages.Count; tabIndex++)
                {
                    var (tabName, createContent) = capturePages[tabIndex];
                    // Example: with a theme name Dark and the tab "已迁移 Modal" at index 6, the
                    // space becomes a hyphen and "Modal" is lowercased, giving
                    // "Dark-已迁移-modal.png".
                    var filePath = Path.Combine(outputDirectory, $"{themeName}-{NormalizeCaptureName(tabName, tabIndex)}.png");
                    await CaptureContentPageAsync(createContent, filePath);
                }

                for (var tabIndex = 0; tabIndex < pageStateDetailPages.Count; tabIndex++)
                {
                    var (tabName, createContent) = pageStateDetailPages[tabIndex];
                    var filePath = Path.Combine(
                        pageStateDetailDirectory,
                        $"{themeName}-{NormalizeCaptureName(tabName, tabIndex)}.png");

                    // A failing detail page is logged and counted in failedWindows, and the loop
                    // moves on to the next page.
                    try
                    {
                        await CaptureContentPageAsync(createContent, filePath);
                    }
                    catch (Exception ex)
                    {
                        failedWindows++;
                        GalvaRia.Logging.LogHelper.Quote.LogError(
                            $"[DialogPreviewWindow] Capture page-state detail failed. page={tabName}, theme={themeName}, error={ex}");
                    }
                }

                for (var tabIndex = 0; tabIndex < widgetDetailPages.Count; tabIndex++)
                {
                    var (tabName, createContent) = widgetDetailPages[tabIndex];
                    var filePath = Path.Combine(
                        widgetDetailDirectory,
                        $"{themeName}-{NormalizeCaptureName(tabName, tabIndex)}.png");

                    // Handled the same way as page-state details: the failure is logged and
                    // counted, and capture continues.
                    try
                    {
                        await CaptureContentPageAsync(createContent, filePath);
                    }
                    catch (Exception ex)
                    {
                        failedWindows++;
                        GalvaRia.Logging.LogHelper.Quote.LogError(
                            $"[DialogPreviewWindow] Capture widget detail failed. widget={tabName}, theme={themeName}, error={ex}");
                    }
                }

                // Window counts from this theme are added to the running totals that the status
                // text and completion file report.
                var (windowCapturedCount, windowFailedCount) = await CaptureRegisteredWindowsAsync(windowDirectory, themeName);
                capturedWindows += windowCapturedCount;
                failedWindows += windowFailedCount;

                // A full collect, then waiting for finalizers, then a second collect, reclaims
                // objects from this theme's pages, including those freed only by their finalizers,
                // before the next theme starts.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }

            // The page totals are list size times theme count, not the number of files actually
            // saved. The failure note and the warning brush appear only when failedWindows is
            // nonzero.
            SetStatus(
                $"批量截图完成：{outputDirectory}（页签 {capturePages.Count * _captureThemes.Count} 张，页面状态细项 {pageStateDetailPages.Count * _captureThemes.Count} 张，Widget 细项 {widgetDetailPages.Count * _captureThemes.Count} 张，真实窗口 {capturedWindows} 张{(failedWindows == 0 ? string.Empty : $"，失败 {failedWindows} 个（详见日志）" )}）",
                failedWindows == 0 ? "Brush.StatusSuccess100" : "Brush.StatusWarning100");

            // Records the same totals with a timestamp. This is the last step in the try, so the
            // file exists only if nothing above threw.
            JsonHelper.SaveJsonFileAllType(new GalleryCaptureCompletion(
                DateTimeOffset.Now,
                capturePages.Count * _captureThemes.Count,
                pageStateDetailPages.Count * _captureThemes.Count,
                widgetDetailPages.Count * _captureThemes.Count,
                capturedWindows,
                failedWindows), completionPath, null);
        }
        finally
        {
            // Runs on success and on failure: restores the theme, rebuilds the normal window
            // content and waits for it to lay out.
            ThemeManager.Current.SetTheme(originalThemeId);
            WindowContent = BuildContent();
            await WaitForCaptureLayoutAsync();
        }
    }

    /// <summary>
    /// createContent runs before the try, so if the factory throws there is nothing to detach or
    /// dispose.
    /// </summary>
    private async Task CaptureContentPageAsync(Func<Control> createContent, string filePath)
    {
        var content = createContent();
        try
        {
            // Layout must finish before CaptureWindow runs, because CaptureWindow reads
            // Content.Bounds to choose what to render.
            WindowContent = BuildCaptureContent(content);
            await WaitForCaptureLayoutAsync();
            CaptureWindow(filePath);
        }
        finally
        {
            // The control is detached from the window before it is disposed, so no disposed
            // control stays in the visual tree.
            WindowContent = null;

            if (content is IDisposable disposable)
                disposable.Dispose();
        }
    }

    /// <summary>
    /// Flattens the five entry lists into tuples of owner tag, the entry's Business text and its
    /// window factory, in the order of the array below. Entries with no CreateCaptureWindowAsync
    /// are skipped.
    /// </summary>
    private IReadOnlyList<(string OwnerBusiness, string WindowTitle, Func<Task<Window>> CreateWindowAsync)> BuildRegisteredWindowCapturePages()
    {
        var entries = new (string Owner, IReadOnlyList<PreviewEntry> Entries)[]
        {
            ("business", _businessEntries),
            ("pending", _pendingEntries),
            ("modal", _modalEntries),
            ("nonmodal", _nonModalEntries),
            ("emptystate", _emptyStateEntries)
        };

        var pages = new List<(string OwnerBusiness, string WindowTitle, Func<Task<Window>> CreateWindowAsync)>();
        foreach (var (owner, sourceEntries) in entries)
        {
            foreach (var entry in sourceEntries)
            {
                if (entry.CreateCaptureWindowAsync is null)
                    continue;

                pages.Add((owner, entry.Business, entry.CreateCaptureWindowAsync));
            }
        }

        return pages;
    }

    /// <summary>
    /// Only the top level is searched, so PNGs in subfolders such as "windows" survive unless that
    /// folder is passed in itself.
    /// </summary>
    private static void DeleteExistingCapturePngs(string directory)
    {
        foreach (var oldFile in Directory.EnumerateFiles(directory, "*.png", SearchOption.TopDirectoryOnly))
            File.Delete(oldFile);
    }

    /// <summary>
    /// The nine main tabs, in capture order. Each factory builds a fresh control on every call, so
    /// each theme gets new instances.
    /// </summary>
    private IReadOnlyList<(string TabName, Func<Control> CreateContent)> BuildCapturePages()
    {
        return
        [
            ("基础控件巡检", static () => new GalvaRiaUiFoundationInspectionPanel()),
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
    /// Only page-state entries with a CaptureContent factory become pages. The tab index in the
    /// capture loop counts this filtered list, not _pageStateEntries.
    /// </summary>
    private IReadOnlyList<(string TabName, Func<Control> CreateContent)> BuildPageStateDetailCapturePages()
    {
        return _pageStateEntries
            .Where(entry => entry.CaptureContent is not null)
            .Select(entry => ("一级页面状态-" + entry.Business, entry.CaptureContent!))
            .ToList();
    }

    /// <summary>
    /// Same filtering as the page-state details, applied to widget entries, with the prefix
    /// "Widget-" instead.
    /// </summary>
    private IReadOnlyList<(string TabName, Func<Control> CreateContent)> BuildWidgetDetailCapturePages()
    {
        return _widgetEntries
            .Where(entry => entry.CaptureContent is not null)
            .Select(entry => ("Widget-" + entry.Business, entry.CaptureContent!))
            .ToList();
    }

    /// <summary>
    /// Renders the window's Content if it has a nonzero laid-out size; otherwise it renders the
    /// window itself. PreviewWindowWidth × PreviewWindowHeight is the fallback when the chosen
    /// visual still has no usable bounds.
    /// </summary>
    private void CaptureWindow(string filePath)
    {
        var captureTarget = Content is Visual content && content.Bounds.Width > 0 && content.Bounds.Height > 0
            ? content
            : (Visual)this;
        RenderVisualToFile(captureTarget, filePath, new Size(PreviewWindowWidth, PreviewWindowHeight));
    }

    /// <summary>
    /// Same target choice for an arbitrary window. A width or height that is NaN (not set) or below
    /// 1 is replaced: a window with neither set gets an 800 × 600 fallback size.
    /// </summary>
    private static void CaptureWindowVisual(global::Avalonia.Controls.Window window, string filePath)
    {
        var captureTarget = window.Content is Visual content && content.Bounds.Width > 0 && content.Bounds.Height > 0
            ? content
            : window;
        var snapshotSize = new Size(
            double.IsNaN(window.Width) || window.Width < 1 ? 800 : window.Width,
            double.IsNaN(window.Height) || window.Height < 1 ? 600 : window.Height);
        RenderVisualToFile(captureTarget, filePath, snapshotSize);
    }

    /// <summary>
    /// The target's own bounds are used when both sides are at least 1; otherwise fallbackSize is
    /// used. Sizes are rounded up to whole pixels, so bounds of 300.4 × 200 give a 301 × 200
    /// bitmap, and 96 DPI maps one layout unit to one pixel.
    /// </summary>
    private static void RenderVisualToFile(Visual captureTarget, string filePath, Size fallbackSize)
    {
        var width = captureTarget.Bounds.Width;
        var height = captureTarget.Bounds.Height;
        var renderSize = width >= 1 && height >= 1
            ? new Size(width, height)
            : fallbackSize;

        using var bitmap = new RenderTargetBitmap(
            new PixelSize((int)Math.Ceiling(renderSize.Width), (int)Math.Ceiling(renderSize.Height)),
            new Vector(96, 96));

        // The bitmap is disposed by the using declaration after Save returns, even if Render or
        // Save throws.
        bitmap.Render(captureTarget);
        bitmap.Save(filePath);
    }

    /// <summary>
    /// A blank name falls back to the one-based index, so index 6 gives "tab-07". Spaces and
    /// slashes become hyphens, so a tab name cannot add a subfolder to the path, and the result is
    /// lowercased.
    /// </summary>
    private static string NormalizeCaptureName(string raw, int index)
    {
        var value = string.IsNullOrWhiteSpace(raw) ? $"tab-{index + 1:00}" : raw;
        return value
            .Replace(" ", "-", StringComparison.Ordinal)
            .Replace("/", "-", StringComparison.Ordinal)
            .Replace("Modal", "modal", StringComparison.Ordinal)
            .ToLowerInvariant();
    }

    /// <summary>
    /// Walks up from the application's base directory, starting with that directory itself, and
    /// returns the first folder that holds a ".git" or "src" subfolder. If no ancestor has either,
    /// it returns the process's current directory.
    /// </summary>
    private static string ResolveRepositoryRoot()
    {
        var baseDirectory = new DirectoryInfo(AppContext.BaseDirectory);
        while (baseDirectory is not null)
        {
            if (Directory.Exists(Path.Combine(baseDirectory.FullName, ".git")) ||
                Directory.Exists(Path.Combine(baseDirectory.FullName, "src")))
            {
                return baseDirectory.FullName;
            }

            baseDirectory = baseDirectory.Parent;
        }

        return Environment.CurrentDirectory;
    }

    /// <summary>
    /// Returns a single entry for the global exception dialog. The entry carries both a preview
    /// show action and a window factory; the null argument leaves one slot of the entry empty.
    /// </summary>
    private IReadOnlyList<PreviewEntry> BuildPendingPreviewEntries()
    {
        return new List<PreviewEntry>
        {
            new PreviewEntry(
                "全局异常对话框",
                "src/GalvaRia.FenvoTix.Desktop/GlobalExceptionDialog.cs",
                "GalvaRiaDialogWindow",
                "客户端捕获未处理异常并需要用户确认时弹出",
                ShowGlobalExceptionPreviewAsync,
                null,
                CreateGlobalExceptionWindowAsync)
        };
    }
}
