/*
 * Builds a trade settings modal dialog. It puts the caller's content in a padded body, which
 * scrolls vertically unless the content already scrolls itself, and adds a footer with restore and
 * confirm buttons. Callers can either pass plain callbacks, which are wrapped in a private content
 * object, or pass a ready-made dialog content object that drives the footer itself. In the
 * callback path, errors thrown while saving are logged and reported as a failed confirm instead of
 * being rethrown.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.Logging;

namespace GalvaRia.CompositeControl.Settings.Trade;

public class TradeSettingsDialogWindow : GalvaRiaModalDialogWindow
{
    /// <summary>
    /// Adapts a synchronous save to the async overload, where it always reports success; if onSave
    /// throws, the exception surfaces inside ConfirmAsync's try block and is logged there.
    /// </summary>
    public TradeSettingsDialogWindow(
        string title, 
        Control content, 
        double width, 
        double height, 
        Action onRestoreDefaults, 
        Action onSave) : this(title, content, width, height, onRestoreDefaults, () => { onSave(); return Task.FromResult(true); })
    {

    }

    public TradeSettingsDialogWindow(
        string title,
        Control content,
        double width,
        double height,
        Action onRestoreDefaults,
        Func<Task<bool>> onSaveAsync,
        FontWeight? footerButtonFontWeight = null)
        : base(title, null, width, height)
    {
        // The minimum size equals the requested size, so the window cannot be shrunk below its
        // initial dimensions.
        MinWidth = width;
        MinHeight = height;

        var body = BuildContentArea(content);
        
        ConfigureStandardDialogContent(
            body,
            GalvaRiaModalDialogFooterConfig.CreateRestoreConfirm(
                restoreText: "恢复默认",
                confirmText: "保存",
                height: 40,
                buttonHeight: 32,
                buttonFontWeight: footerButtonFontWeight),
            new TradeSettingsDialogContent(onRestoreDefaults, onSaveAsync));
    }

    /// <summary>
    /// The same content object serves as the visible body and as the handler for the footer's
    /// restore and confirm actions.
    /// </summary>
    public TradeSettingsDialogWindow(
        string title,
        GalvaRiaModalDialogContentBase content,
        double width,
        double height,
        FontWeight? footerButtonFontWeight = null)
        : base(title, null, width, height)
    {
        MinWidth = width;
        MinHeight = height;

        var body = BuildContentArea(content);

        ConfigureStandardDialogContent(
            body,
            GalvaRiaModalDialogFooterConfig.CreateRestoreConfirm(
                restoreText: "恢复默认",
                confirmText: "保存",
                height: 40,
                buttonHeight: 32,
                buttonFontWeight: footerButtonFontWeight),
            content);
    }

    private Control BuildContentArea(Control content)
    {
        // Content that already provides its own scrolling is used as-is, so it is not nested
        // inside a second scroll viewer.
        var usesExistingViewport =
            content is ScrollViewer ||
            (content is Border { Child: ScrollViewer }) ||
            content is GalvaRia.CompositeControl.Settings.Shell.ISettingsOwnScrollableContent;

        // Horizontal scrolling is disabled, so wrapped content is laid out to the viewport width
        // and only scrolls vertically.
        var hostedContent = usesExistingViewport
            ? content
            : new FxScrollViewer
            {
                Background = Brushes.Transparent,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = content
            };

        return new FxBorder
        {
            Child = hostedContent,
            BorderThickness = new Avalonia.Thickness(0)
        }.WithPaddingMetrics(ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm, ComponentMetricKeys.PaddingSm);
    }

    private sealed class TradeSettingsDialogContent : GalvaRiaModalDialogContentBase
    {
        private readonly Action _onRestoreDefaults;
        private readonly Func<Task<bool>> _onSaveAsync;

        public TradeSettingsDialogContent(Action onRestoreDefaults, Func<Task<bool>> onSaveAsync)
        {
            _onRestoreDefaults = onRestoreDefaults;
            _onSaveAsync = onSaveAsync;
        }

        /// <summary>
        /// Restore is always enabled for callback-based content.
        /// </summary>
        public override bool CanRestoreDefaults => true;

        public override void RestoreDefaults()
        {
            _onRestoreDefaults();
            // Notifies the dialog only after the callback has run, so it sees the restored state.
            NotifyDialogStateChanged();
        }

        /// <summary>
        /// Returns the save callback's result; any exception is logged and turned into false.
        /// </summary>
        public override async Task<bool> ConfirmAsync()
        {
            try
            {
                return await _onSaveAsync();
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError("[TradeSettingsDialogWindow] Save settings failed: " + ex);
                return false;
            }
        }
    }
}
