/*
 * Runs a scripted acceptance scene against the shell window when an environment variable names a
 * scene file. It parses the file, waits for the app to become ready, then works through the steps
 * in order. Each step applies UI changes on the UI thread, may select a security, waits a settle
 * time, and writes a JSON snapshot of the window and its probed controls. It then polls for an
 * acknowledgement file beside that snapshot before moving on. The outcome (completed, not_ready or
 * ack_timeout) and the number of steps reached go into done.json.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Capabilities;
using GalvaRia.Interface.Capabilities.Ports;
using GalvaRia.Logging;
using GalvaRia.Product.Shell;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.FenvoTix.Desktop.AI.Scene;

internal static class AcceptanceSceneRunner
{
    /// <summary>
    /// Set from 0 to 1 by Interlocked.Exchange and never reset, so only the first request in the
    /// process starts a run, even if callers race.
    /// </summary>
    private static int _started;

    /// <summary>
    /// Returns at once when the variable is unset or blank, or when a scene has already started;
    /// otherwise the run continues in the background without blocking the caller.
    /// </summary>
    public static void StartIfRequested(Product.Shell.AiShellWindow shell, Task ready, Func<string> buildFields, CancellationToken lifetime)
    {
        string? file = Environment.GetEnvironmentVariable("GALVARIA_SCENE_FILE");
        if (string.IsNullOrWhiteSpace(file) || Interlocked.Exchange(ref _started, 1) == 1) return;
        // The task is discarded, so RunObservedAsync must catch everything itself; otherwise
        // failures would go unobserved.
        _ = RunObservedAsync(shell, file, ready, buildFields, lifetime);
    }

    private static async Task RunObservedAsync(Product.Shell.AiShellWindow shell, string file, Task ready, Func<string> buildFields, CancellationToken lifetime)
    {
        // Cancellation is swallowed only when lifetime requested it; any other exception,
        // including cancellation from another token, is logged as a warning and ends the run.
        try { await RunAsync(shell, file, ready, buildFields, lifetime).ConfigureAwait(false); }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { LogHelper.Quote.LogWarn("[Scene] stopped: " + ex.GetType().Name + ": " + ex.Message); }
    }

    private static async Task RunAsync(Product.Shell.AiShellWindow shell, string file, Task ready, Func<string> buildFields, CancellationToken lifetime)
    {
        AcceptanceScene scene;
        try
        {
            // A relative path is rejected as a FormatException so it shares the invalid-file
            // logging path below.
            if (!Path.IsPathFullyQualified(file)) throw new FormatException("scene_file_not_absolute");
            string source = await File.ReadAllTextAsync(file, lifetime).ConfigureAwait(false);
            scene = AcceptanceScene.Parse(source);
        }
        catch (Exception ex) when (ex is FormatException or IOException or UnauthorizedAccessException)
        {
            LogHelper.Quote.LogWarn("[Scene] invalid file=" + file + " error=" + ex.Message);
            return;
        }
        // Created before any Finish call, because done.json and every step file are written into
        // this directory.
        Directory.CreateDirectory(scene.Output);
        LogHelper.Quote.LogInfo($"[Scene] start file={file} steps={scene.Steps.Count} output={scene.Output}");
        // A cancelled or elapsed delay wins the race without throwing, so both cases, like a
        // faulted ready task, end as not_ready.
        Task completed = await Task.WhenAny(ready, Task.Delay(TimeSpan.FromMinutes(5), lifetime)).ConfigureAwait(false);
        if (completed != ready || !ready.IsCompletedSuccessfully) { Finish(scene, "not_ready", buildFields(), 0); return; }
        // Captured once and reused in every step snapshot and in the final record.
        string build = buildFields();
        int index = 0;
        while (index < scene.Steps.Count)
        {
            AcceptanceSceneStep step = scene.Steps[index];
            // Each step starts with a fresh list; the awaits run one after another, so the
            // UI-thread and background parts never touch it at the same time.
            List<string> errors = [];
            await Dispatcher.UIThread.InvokeAsync(() => Apply(shell, step, errors), DispatcherPriority.Normal, lifetime);
            if (step.Security is { } keyword) await SelectSecurityAsync(keyword, errors, lifetime).ConfigureAwait(false);
            if (step.PanelWidth is { } width)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    double actual = shell.TrySetSidebarWidth(width);
                    // The 0.5 tolerance absorbs rounding; for example, requesting 900 when the
                    // shell settles at 600 records "panel_width_clamped:600".
                    if (Math.Abs(actual - width) > 0.5) errors.Add($"panel_width_clamped:{actual:0.##}");
                }, DispatcherPriority.Normal, lifetime);
            }
            await Task.Delay(step.SettleMs, lifetime).ConfigureAwait(false);
            // An empty callback at Background priority returns only after queued UI work of higher
            // priority has run, so the snapshot reflects the applied changes.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background, lifetime);
            // For example, index 0 and name "dark" give "step-01-dark", used for both the .json
            // snapshot and the expected .ack file.
            string stem = $"step-{index + 1:00}-{step.Name}";
            JsonHelper.SaveJsonFileAllType(await Dispatcher.UIThread.InvokeAsync(
                () => Describe(shell, step, index, errors, build),
                DispatcherPriority.Normal,
                lifetime), Path.Combine(scene.Output, stem + ".json"));
            // Read after Describe, which can add probe_missing errors, so the logged status
            // matches the status in the JSON.
            string status = errors.Count == 0 ? "ok" : "failed";
            LogHelper.Quote.LogInfo($"[Scene] step={index + 1} name={step.Name} status={status}");
            if (!await WaitForAsync(Path.Combine(scene.Output, stem + ".ack"), TimeSpan.FromSeconds(scene.AckTimeoutSeconds), lifetime).ConfigureAwait(false))
            {
                // The step count includes the step whose snapshot was written but never
                // acknowledged.
                Finish(scene, "ack_timeout", build, index + 1);
                return;
            }
            index++;
        }
        Finish(scene, "completed", build, scene.Steps.Count);
    }

    /// <summary>
    /// Runs on the UI thread. The theme is checked by reading back the current id, and the window
    /// is resized only when both dimensions are given, after returning it to the Normal state.
    /// </summary>
    private static void Apply(Product.Shell.AiShellWindow shell, AcceptanceSceneStep step, List<string> errors)
    {
        if (step.Theme is { } theme)
        {
            ThemeManager.Current.SetTheme(theme);
            if (!string.Equals(ThemeManager.Current.CurrentThemeId, theme, StringComparison.Ordinal)) errors.Add("theme_not_applied:" + ThemeManager.Current.CurrentThemeId);
        }
        if (step.WindowWidth is { } width && step.WindowHeight is { } height)
        {
            shell.WindowState = WindowState.Normal;
            shell.Width = width;
            shell.Height = height;
        }
        if (step.Layout is { } layout) shell.SetLayoutMode(layout);
        if (step.Page is { } page && !shell.OpenScenePage(page)) errors.Add("page_refused:" + page);
        if (step.MarketItem is { } marketItem && !shell.OpenSceneMarketItem(marketItem)) errors.Add("market_item_refused:" + marketItem);
    }

    /// <summary>
    /// Both ports must be registered. The keyword is resolved to a security, which then becomes the
    /// current one; each failure adds its own error and ends the step's selection.
    /// </summary>
    private static async Task SelectSecurityAsync(string keyword, List<string> errors, CancellationToken lifetime)
    {
        if (ServiceLocator.TryGetService<ISecurityResolverPort>() is not { } resolver ||
            ServiceLocator.TryGetService<IWorkspaceSecuritySelectionPort>() is not { } selection)
        {
            errors.Add("security_ports_unavailable");
            return;
        }
        SecurityResolveResult result = await resolver.ResolveAsync(new SecurityResolveRequest(keyword, null, null), lifetime).ConfigureAwait(false);
        if (!result.Success || GalvaRia.Model.Security.IsNullOrBad(result.Security))
        {
            errors.Add("security_not_found:" + keyword);
            return;
        }
        WorkspaceSecuritySelectionResult selected = await selection.SetCurrentSecurityAsync(result.Security!, pageKey: null, cancellationToken: lifetime).ConfigureAwait(false);
        if (!selected.Success) errors.Add("security_not_selected:" + keyword);
    }

    /// <summary>
    /// Runs on the UI thread because it reads live control state. Each probe match becomes one
    /// observation with bounds relative to the shell and a clipped visible rectangle; coordinates
    /// are null when the control cannot be translated.
    /// </summary>
    private static Dictionary<string, object?> Describe(Product.Shell.AiShellWindow shell, AcceptanceSceneStep step, int index, List<string> errors, string build)
    {
        var observations = new List<Dictionary<string, object?>>();
        foreach (string probe in step.Probes)
        {
            List<Control> matches = Match(shell, probe);
            if (matches.Count == 0) errors.Add("probe_missing:" + probe);
            for (int i = 0; i < matches.Count; i++)
            {
                Control control = matches[i];
                Rect? rect = BoundsIn(control, shell);
                Rect? visible = rect is { } value ? VisibleIn(control, value, shell) : null;
                observations.Add(new Dictionary<string, object?>
                {
                    ["probe"] = probe, ["index"] = i, ["type"] = control.GetType().Name, ["name"] = control.Name,
                    ["visible"] = control.IsEffectivelyVisible, ["x"] = rect?.X, ["y"] = rect?.Y, ["width"] = rect?.Width, ["height"] = rect?.Height,
                    ["visibleX"] = visible?.X, ["visibleY"] = visible?.Y, ["visibleWidth"] = visible?.Width, ["visibleHeight"] = visible?.Height
                });
            }
        }
        return new Dictionary<string, object?>
        {
            ["step"] = index + 1, ["name"] = step.Name, ["status"] = errors.Count == 0 ? "ok" : "failed",
            ["errors"] = errors.ToArray(), ["at"] = DateTimeOffset.Now.ToString("O"), ["build"] = build,
            ["window"] = new Dictionary<string, object?>
            {
                ["pid"] = Environment.ProcessId,
                ["title"] = shell.Title,
                ["x"] = shell.Position.X,
                ["y"] = shell.Position.Y,
                ["width"] = shell.ClientSize.Width,
                ["height"] = shell.ClientSize.Height, ["scaling"] = shell.RenderScaling, ["state"] = shell.WindowState.ToString()
            },
            ["theme"] = ThemeManager.Current.CurrentThemeId, ["layout"] = shell.LayoutMode, ["page"] = shell.ActiveShellPage,
            ["panelWidth"] = shell.CopilotSnapshot.EmbeddedWidthDip, ["probes"] = observations
        };
    }

    /// <summary>
    /// A probe is a chain of segments split on '&gt;'. "*" takes direct visual children, and any
    /// other segment takes matching descendants at any depth. For example,
    /// "name:Side&gt;*&gt;text:OK" finds the controls named Side, then their direct children, then
    /// visible TextBlocks reading OK beneath those.
    /// </summary>
    internal static List<Control> Match(Control root, string probe)
    {
        List<Control> current = [root];
        foreach (string segment in probe.Split('>'))
        {
            List<Control> next = [];
            foreach (Control parent in current)
            {
                IEnumerable<Control> candidates = segment == "*"
                    ? parent.GetVisualChildren().OfType<Control>()
                    : parent.GetVisualDescendants().OfType<Control>().Where(c => Matches(c, segment));
                foreach (Control child in candidates)
                    if (!next.Contains(child)) next.Add(child);
            }
            current = next;
        }
        return current;
    }

    private static bool Matches(Control control, string segment)
    {
        // Compares only the runtime type's short name, so a base class name or a
        // namespace-qualified name does not match.
        if (segment.StartsWith("type:", StringComparison.Ordinal)) return control.GetType().Name == segment[5..];
        if (segment.StartsWith("text:", StringComparison.Ordinal))
        {
            // Unlike the other segment kinds, a text match also requires the control to be
            // effectively visible.
            return control is TextBlock text && text.Text == segment[5..] && control.IsEffectivelyVisible;
        }
        // A segment without a prefix is treated as a control name.
        return control.Name == (segment.StartsWith("name:", StringComparison.Ordinal) ? segment[5..] : segment);
    }

    /// <summary>
    /// Null when the control shares no visual root with root; the size comes from the control's own
    /// Bounds.
    /// </summary>
    private static Rect? BoundsIn(Control control, Control root) => control.TranslatePoint(new Point(0, 0), root) is { } point ? new Rect(point, control.Bounds.Size) : null;

    /// <summary>
    /// Narrows the bounds by every clipping ancestor. For example, (10,10,100,50) inside a clipping
    /// panel at (0,0,60,40) becomes (10,10,50,30). An untranslatable clipping ancestor yields an
    /// empty rectangle.
    /// </summary>
    private static Rect VisibleIn(Control control, Rect bounds, Control root)
    {
        Rect visible = bounds;
        foreach (Control owner in control.GetVisualAncestors().OfType<Control>())
        {
            if (!owner.ClipToBounds) continue;
            if (BoundsIn(owner, root) is not { } clip) return default;
            visible = visible.Intersect(clip);
        }
        return visible;
    }

    /// <summary>
    /// Polls every 200 ms and checks once more after the deadline, so a zero timeout still checks
    /// once and a file created during the last delay counts; cancellation throws from the delay.
    /// </summary>
    private static async Task<bool> WaitForAsync(string file, TimeSpan timeout, CancellationToken lifetime)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(file)) return true;
            await Task.Delay(200, lifetime).ConfigureAwait(false);
        }
        return File.Exists(file);
    }

    private static void Finish(AcceptanceScene scene, string status, string build, int steps)
    {
        // Overwrites any earlier done.json, so a reader sees only the latest outcome.
        JsonHelper.SaveJsonFileAllType(new Dictionary<string, object?> { ["status"] = status, ["steps"] = steps, ["build"] = build, ["at"] = DateTimeOffset.Now.ToString("O") }, Path.Combine(scene.Output, "done.json"));
        LogHelper.Quote.LogInfo($"[Scene] done status={status} steps={steps}");
    }
}
