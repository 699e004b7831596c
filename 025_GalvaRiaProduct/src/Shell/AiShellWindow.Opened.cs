/*
 * On macOS only, maximizes the window after it opens, once the layout root's composition batch has
 * rendered; failures are logged, not rethrown, because the handler is async void.
 */
using Avalonia.Controls;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using GalvaRia.Interface.Settings;
using GalvaRia.Logging;
using GalvaRia.UI;
using System;

namespace GalvaRia.Product.Shell
{
    public sealed partial class AiShellWindow : Window, CalreVioShellDrawerHost, ISystemSettingsHost
    {
        protected override async void OnOpened(EventArgs e)
        {
            try
            {
                base.OnOpened(e);
                if (!OperatingSystem.IsMacOS())
                    return;

                var visual = ElementComposition.GetElementVisual(_layoutRoot);
                if (visual is null)
                    return;

                // Resumes at Background priority once the requested batch commit has rendered.
                await Dispatcher.UIThread.AwaitWithPriority(visual.Compositor.RequestCompositionBatchCommitAsync().Rendered, DispatcherPriority.Background);
                // Checked again after the await, since the window may have closed, hidden or
                // changed state meanwhile.
                if (!_closed && IsVisible && WindowState == WindowState.Normal)
                    WindowState = WindowState.Maximized;
            }
            catch (Exception ex)
            {
                LogHelper.Quote.LogError($"[AiShell] 启动时最大化失败：{ex.GetType().Name}");
            }
        }
    }
}
