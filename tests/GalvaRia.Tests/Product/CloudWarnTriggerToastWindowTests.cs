/*
 * Shows a cloud-warning toast next to a headless window, clicks its only button and waits until
 * the toast window has closed and the static active-toast slot is empty.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using GalvaRia.Interface.CloudWarn;
using GalvaRia.Product.Shell.CloudWarn;
using GalvaRia.Tests.UI;
using GalvaRia.UI;
using Xunit;

namespace GalvaRia.Tests.Product;

public class CloudWarnTriggerToastWindowTests
{
    [Fact]
    public void TheCloseButtonClosesTheToastAfterItSlidesOut()
    {
        HeadlessSession.Run(() =>
        {
            // The theme manager is initialized on the running application before any toast is
            // shown.
            ThemeManager.Current.Initialize(Avalonia.Application.Current!);
            var anchor = new Window { Width = 800, Height = 600 };
            anchor.Show();
            var type = typeof(CloudWarnTriggerToastWindow);
            // Both fields are read by reflection, so the names ActiveToast and _closeCts must stay
            // as written.
            var active = type.GetField("ActiveToast", BindingFlags.NonPublic | BindingFlags.Static)!;
            var countdown = type.GetField("_closeCts", BindingFlags.NonPublic | BindingFlags.Instance)!;
            CloudWarnTriggerToastWindow.Show([new CloudWarnTriggerNotification { Title = "预警", Message = "触发" }], () => { }, anchor);
            // Shown once the auto-close countdown has started.
            PumpUntil(() => active.GetValue(null) is { } t && countdown.GetValue(t) is not null);
            var toast = (Window)active.GetValue(null)!;
            var closed = false;
            toast.Closed += (_, _) => closed = true;

            toast.GetVisualDescendants().OfType<Button>().Single().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Closing waits for the slide-out, so the dispatcher is pumped rather than checked
            // once.
            PumpUntil(() => closed);

            Assert.True(closed);
            Assert.Null(active.GetValue(null));
            anchor.Close();
        });
    }

    /// <summary>
    /// Runs queued dispatcher work every 10 ms until the condition holds or 3 seconds pass; on
    /// timeout it returns quietly and the caller's assertion reports the failure.
    /// </summary>
    private static void PumpUntil(Func<bool> done)
    {
        var clock = Stopwatch.StartNew();
        while (!done() && clock.ElapsedMilliseconds < 3000)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }
}
