/*
 * Base class for GalvaRia templated controls. UpdateVisualState is empty here and is meant to be
 * overridden. It runs on every attach to the visual tree and whenever a subclass calls
 * InvalidateVisualState.
 */
using Avalonia;
using Avalonia.Controls.Primitives;
using Avalonia.VisualTree;


namespace GalvaRia.UI
{
    /// <summary>
    /// GalvaRia 模板控件基类。
    /// </summary>
    public abstract class GalvaRiaTemplatedControl : TemplatedControl
    {
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            UpdateVisualState();
        }

        protected void InvalidateVisualState()
        {
            UpdateVisualState();
        }

        protected virtual void UpdateVisualState()
        {
        }
    }
}
