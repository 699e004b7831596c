/*
 * Provides the capture-time helpers for the dialog preview: a record of gallery capture totals, a
 * factory for an empty-state window, the result a detached capture window reports, and a loop that
 * captures every registered window page. CaptureRegisteredWindowGalleryAsync takes (category,
 * name, factory) entries from BuildRegisteredWindowCapturePages. For each entry it shows the
 * window, waits for layout, saves a PNG and closes the window in a finally block. A failing entry
 * is logged and counted, and the loop moves on to the next one.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Controls;
using GalvaRia.UI;

namespace GalvaRia.Product.Diagnostics;

internal sealed partial class DialogPreviewWindow : GalvaRiaWindow
{
    private sealed partial record PreviewEntry
    {
    }

    /// <summary>
    /// Per-kind capture totals for one gallery run, plus the number of failed captures and the time
    /// the run finished.
    /// </summary>
    private sealed record GalleryCaptureCompletion(
        DateTimeOffset CompletedAt,
        int RootCaptures,
        int PageStateCaptures,
        int WidgetCaptures,
        int WindowCaptures,
        int FailedCaptures);

    /// <summary>
    /// The title and text are stored as fields and read only when CreateWindowAsync runs, so both
    /// must be set before that call.
    /// </summary>
    private sealed class EmptyCaptureWindowFactory
    {
        public string windowTitle;
        public string emptyText;
        public EmptyCaptureWindowFactory()
        {
        }
        internal Task<Window> CreateWindowAsync()
        {
            // The window is a fixed 480 x 320 with null as its second argument, and the
            // empty-state panel is its only content.
            GalvaRiaWindow window = new(windowTitle, null, 480, 320)
            {
                WindowContent = new GalvaRiaEmptyStatePanel(emptyText)
            };
            window.SetWindowBackgroundKey("Brush.SurfaceSecondary");
            // The window is built synchronously, and Task.FromResult wraps it so it fits where an
            // awaitable window factory is expected.
            return Task.FromResult<Window>(window);
        }
    }

    private static Task<Window> CreateEmptyStatePanelWindowAsync(string windowTitle, string emptyText)
    {
        return new EmptyCaptureWindowFactory { windowTitle = windowTitle, emptyText = emptyText }.CreateWindowAsync();
    }

    /// <summary>
    /// A capture window is shown detached, not through ShowDialog, so closing it confirms nothing:
    /// a modal dialog closes as not confirmed (its callers read bool?), any other window without a result.
    /// </summary>
    private static object? CreateDetachedCaptureResult(Window window)
    {
        return window is GalvaRiaModalDialogWindow ? false : null;
    }
    private async Task<(int RootCaptures, int FailureCount)> CaptureRegisteredWindowGalleryAsync(string themeName, string windowDirectory)
    {
        var rootCaptures = 0;
        var failureCount = 0;
        var windowRoots =
            BuildRegisteredWindowCapturePages();

        for (var entryIndex = 0; entryIndex < windowRoots.Count; entryIndex++)
        {
            var (category, entryName, createWindowAsync) = windowRoots[entryIndex];
            Window? window = null;

            try
            {
                window = await createWindowAsync();
                // The window must be shown before waiting for layout, or there is no rendered
                // visual to capture.
                window.Show();
                await WaitForCaptureLayoutAsync();

                // The file name has the form "<theme>-<category>-<normalized entry>.png", for
                // example "Dark-Dialogs-….png".
                var captureName =
                    $"{themeName}-{category}-{NormalizeCaptureName(entryName, entryIndex)}.png";

                CaptureWindowVisual(
                    window,
                    Path.Combine(windowDirectory, captureName));

                // This is counted only after the capture call returns, so a throw while creating,
                // showing or saving the window counts as a failure.
                rootCaptures++;
            }
            catch (Exception exception)
            {
                failureCount++;

                GalvaRia.Logging.LogHelper.Quote.LogError(
                    $"[DialogPreviewWindow] Capture window failed. " +
                    $"entry={entryName}, category={category}, error={exception}");
            }
            finally
            {
                // Close has its own try, so a close error is logged without being counted as a
                // failure and cannot escape the finally block.
                try
                {
                    // window is still null when the factory threw, so ?. skips the close.
                    window?.Close();
                }
                catch (Exception exception)
                {
                    GalvaRia.Logging.LogHelper.Quote.LogError(
                        $"[DialogPreviewWindow] Close capture window failed. " +
                        $"entry={entryName}, category={category}, error={exception}");
                }
            }
        }

        return (rootCaptures, failureCount);
    }
}
