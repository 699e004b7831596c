/*
 * Takes a control away from its content or decorator parent and hosts it here, optionally
 * forwarding its panel title and title overlay. The title source is either the borrowed control
 * itself or, for a plain content host, whatever that host currently shows; it is rebound whenever
 * the host's content changes. While a provider is bound, its host-display flag is replaced by the
 * lease's value and restored on unbind. ReleaseControlTree ends the lease once, detaching the
 * handlers and the content.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.Interface;
using GalvaRia.Interface.DiyPage;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal sealed class MarketPanelLease : FxContentControl, IControlLifecycleBoundary, IDiyPanelTitleProvider, IDiyPanelTitleOverlayProvider
{
    private readonly Control _borrowedContent;
    private IDiyPanelTitleProvider? _titleProvider;
    private IDiyPanelTitleOverlayProvider? _overlayProvider;
    /// <summary>
    /// The provider's own flag, saved at bind time so unbinding can restore it.
    /// </summary>
    private bool _originalTitleDisplayedByHost;
    private bool _released;
    /// <summary>
    /// Applied to each provider as it is bound, including providers bound after a content swap.
    /// </summary>
    private bool _titleDisplayedByHost = true;

    public MarketPanelLease(Control content, bool forwardTitle = false)
    {
        Padding = new Avalonia.Thickness(0);
        _borrowedContent = content;
        // The control is first removed from its current parent, because an Avalonia control can
        // have only one parent; other parent types are left untouched.
        if (content.Parent is ContentControl contentHost)
            contentHost.Content = null;
        else if (content.Parent is Decorator decoratorHost)
            decoratorHost.Child = null;
        Content = content;
        if (forwardTitle)
        {
            // A host that is itself a provider is bound directly and needs no content watch.
            if (content is ContentControl contentControl
                && content is not IDiyPanelTitleProvider)
            {
                // Rebind the title provider whenever the borrowed host swaps its content.
                contentControl.PropertyChanged += OnHostPropertyChanged;
            }
            BindTitleProvider();
        }
    }

    public event Action<string>? TitleChanged;

    public string CurrentTitle => _titleProvider?.CurrentTitle ?? string.Empty;
    public bool IsRuntimeTitleDisplayedByHost
    {
        get => _titleDisplayedByHost;
        set
        {
            _titleDisplayedByHost = value;
            if (_titleProvider is not null)
                _titleProvider.IsRuntimeTitleDisplayedByHost = value;
        }
    }

    public bool IsPanelTitleOverlayHitTestVisible
        => _overlayProvider?.IsPanelTitleOverlayHitTestVisible ?? false;
    public Control? GetPanelTitleOverlay() => _overlayProvider?.GetPanelTitleOverlay();

    private void OnHostPropertyChanged(object? sender, Avalonia.AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property != ContentControl.ContentProperty)
            return;
        BindTitleProvider();
        // Subscribers get the new title at once; it is empty when the new content has no provider.
        TitleChanged?.Invoke(CurrentTitle);
    }

    private void BindTitleProvider()
    {
        UnbindTitleProvider();
        Control? childContent = _borrowedContent is IDiyPanelTitleProvider or IDiyPanelTitleOverlayProvider
            // Chart/proxy leases may implement the overlay protocol themselves.
            ? _borrowedContent
            : (_borrowedContent as ContentControl)?.Content as Control;
        _titleProvider = childContent as IDiyPanelTitleProvider;
        _overlayProvider = childContent as IDiyPanelTitleOverlayProvider;
        if (_titleProvider is null)
            return;
        _originalTitleDisplayedByHost = _titleProvider.IsRuntimeTitleDisplayedByHost;
        _titleProvider.IsRuntimeTitleDisplayedByHost = _titleDisplayedByHost;
        _titleProvider.TitleChanged += OnTitleChanged;
    }

    private void OnTitleChanged(string title) => TitleChanged?.Invoke(title);

    private void UnbindTitleProvider()
    {
        // An overlay that a panel has taken in is removed from it before the provider is dropped.
        if (_overlayProvider?.GetPanelTitleOverlay() is { } overlay
            && overlay.Parent is Panel panel)
            panel.Children.Remove(overlay);
        if (_titleProvider is not null)
        {
            _titleProvider.TitleChanged -= OnTitleChanged;
            _titleProvider.IsRuntimeTitleDisplayedByHost = _originalTitleDisplayedByHost;
        }
        _titleProvider = null;
        _overlayProvider = null;
    }

    public void ReleaseControlTree()
    {
        if (_released)
            return;
        _released = true;
        // The handler was attached only under these same type checks; when forwardTitle was false,
        // this removal finds nothing.
        if (_borrowedContent is ContentControl contentControl
            && _borrowedContent is not IDiyPanelTitleProvider)
            contentControl.PropertyChanged -= OnHostPropertyChanged;
        UnbindTitleProvider();
        // Clearing the event drops every outside subscriber, and clearing Content frees the
        // borrowed control to be placed elsewhere.
        TitleChanged = null;
        Content = null;
    }
}
