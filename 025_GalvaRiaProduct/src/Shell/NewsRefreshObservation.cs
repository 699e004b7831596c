/*
 * Watches a scheduled news refresh through an ActivityListener. When a refresh activity starts on
 * the UI thread, it stores the single visible news ListBox and an empty response queue on the
 * activity. HTTP activities that stop under that refresh add their matching results to the queue.
 * When the refresh activity stops, a Background-priority dispatcher callback pictures the list
 * again and builds a receipt with the start time, the requests, the scroll offset and the reset
 * count. The constructor registers the listener and Dispose removes it, and the activity's custom
 * properties carry the state between the start, HTTP and stop callbacks.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace GalvaRia.Product.Shell;

/// <summary>
/// Tracks each activity from the "GalvaRia.News.Refresh" source. It shows pictures of the one
/// visible news list before and after the refresh, plus a receipt of the matching HTTP responses.
/// In manual mode it takes no pictures and writes the receipt to the console.
/// </summary>
internal sealed class NewsRefreshObservation : IDisposable
{
    private const string Source = "GalvaRia.News.Refresh";
    private readonly Window _window;
    private readonly ActivityListener _listener;
    private readonly TextBlock _receipt = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly Image _before = new() { Width = 220, Height = 58 };
    private readonly Image _after = new() { Width = 220, Height = 58 };
    private bool _closed;
    private readonly bool _manual;

    internal StackPanel Panel { get; } = new()
    {
        Orientation = Orientation.Horizontal,
        HorizontalAlignment = HorizontalAlignment.Right,
        Spacing = 8
    };

    internal NewsRefreshObservation(Window window, bool manual = false)
    {
        _window = window;
        _manual = manual;
        Panel.Children.Add(_before);
        Panel.Children.Add(_after);
        Panel.Children.Add(_receipt);
        _receipt.Text = "资讯定时刷新 · 等待请求 · 左图刷新前，右图刷新后";
        _listener = new ActivityListener
        {
            ShouldListenTo = static source => source.Name is Source or "System.Net.Http",
            Sample = static (ref ActivityCreationOptions<ActivityContext> o) =>
                o.Source.Name == Source || Activity.Current?.Source.Name == Source
                    ? ActivitySamplingResult.AllData
                    : ActivitySamplingResult.None,
            ActivityStarted = Started,
            ActivityStopped = Stopped
        };
        ActivitySource.AddActivityListener(_listener);
    }

    private void Started(Activity activity)
    {
        // The visual tree can only be walked on the UI thread, so a refresh started elsewhere is
        // left untracked and its stop does nothing.
        if (activity.Source.Name != Source || !Dispatcher.UIThread.CheckAccess())
        {
            return;
        }
        // Take(2) is enough to tell none, one or several matching lists apart. With zero or two or
        // more, the activity gets no properties and Stopped skips it.
        var views = _window.GetVisualDescendants().OfType<ListBox>().Where(static list =>
            list.IsEffectivelyVisible && list.GetVisualAncestors().Any(static a => a.GetType().Name == "NewsWidget")).Take(2).ToArray();
        if (views.Length != 1)
        {
            return;
        }
        activity.SetCustomProperty("viewport", views[0]);
        activity.SetCustomProperty("responses", new ConcurrentQueue<string>());
        if (!_manual)
        {
            Capture(_before, views[0]);
        }
    }

    private void Stopped(Activity activity)
    {
        if (activity.Source.Name == "System.Net.Http")
        {
            // An HTTP activity counts only when its direct parent is a refresh activity that
            // Started equipped with a queue.
            var request = activity.Parent;
            if (request?.Source.Name != Source || request.GetCustomProperty("responses") is not ConcurrentQueue<string> queue ||
                !Uri.TryCreate(activity.GetTagItem("url.full") as string, UriKind.Absolute, out var uri))
            {
                return;
            }
            string[] segments = uri.AbsolutePath.Split('/');
            // The leading slash makes segment 0 empty. For
            // "/pc/timeline/v1/base/news/a/b/first/c", the ten segments match and segments[7] is
            // "b", the one before "first". The queue is concurrent because HTTP activities may
            // stop on any thread.
            if (segments is [_, "pc", "timeline", "v1", "base", "news", _, _, "first", _])
            {
                queue.Enqueue($"{segments[7]} HTTP {activity.GetTagItem("http.response.status_code") ?? "无响应"}");
            }
            return;
        }
        if (activity.GetCustomProperty("viewport") is not ListBox list ||
            activity.GetCustomProperty("responses") is not ConcurrentQueue<string> responses)
        {
            return;
        }
        // Stopped can run off the UI thread, so the UI work is posted. The callback rechecks the
        // state because Dispose may have run, or the list may have been hidden or moved out of
        // this window in the meantime.
        Dispatcher.UIThread.Post(() =>
        {
            if (_closed || !list.IsEffectivelyVisible || TopLevel.GetTopLevel(list) != _window)
            {
                return;
            }
            if (!_manual)
            {
                Capture(_after, list);
            }
            string requests = responses.IsEmpty ? "无匹配资讯请求" : string.Join("，", responses);
            // offset.before and list.resets are tags read from the refresh activity; a missing tag
            // interpolates as empty text. The current offset comes from the first ScrollViewer
            // inside the list.
            string text = $"{activity.StartTimeUtc.ToLocalTime():HH:mm:ss} 定时刷新 {requests}\n" +
                $"阅读偏移 {activity.GetTagItem("offset.before")} → {list.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault()?.Offset.Y}，整表重置 {activity.GetTagItem("list.resets")} 次";
            if (_manual)
            {
                Console.WriteLine($"GalvaRia refresh receipt: {text.Replace('\n', ' ')}");
            }
            else
            {
                _receipt.Text = text;
            }
        }, DispatcherPriority.Background);
    }

    private static void Capture(Image image, Control view)
    {
        // The old bitmap is detached before it is disposed, so the Image never shows a disposed
        // source. A view smaller than one pixel leaves the image empty. Ceiling rounds up, so a
        // width of 219.4 gives 220 pixels.
        var previous = image.Source as RenderTargetBitmap;
        image.Source = null;
        previous?.Dispose();
        if (view.Bounds.Width < 1 || view.Bounds.Height < 1)
        {
            return;
        }
        var bitmap = new RenderTargetBitmap(new PixelSize(
            (int)Math.Ceiling(view.Bounds.Width), (int)Math.Ceiling(view.Bounds.Height)));
        bitmap.Render(view);
        image.Source = bitmap;
    }

    public void Dispose()
    {
        // Setting _closed first makes any callback that is already posted return early. Disposing
        // the listener stops new callbacks, and the loop frees both pictures.
        _closed = true;
        _listener.Dispose();
        foreach (var image in new[] { _before, _after })
        {
            var bitmap = image.Source as RenderTargetBitmap;
            image.Source = null;
            bitmap?.Dispose();
        }
    }
}
