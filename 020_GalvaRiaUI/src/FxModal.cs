/*
 * In-area modal: the overlay surface is centred, rounded and as wide as ModalWidth (400 by
 * default). The footer area shows FooterContent. Both reach the base class's Surface and Footer
 * through class change handlers. CloseOnScrimClick, true by default, is handed to the base class
 * as its scrim-press rule.
 */
using Avalonia;
using Avalonia.Layout;
using GalvaRia.UI.Controls;

namespace GalvaRia.UI;

/// <summary>
/// 区域内模态框：遮罩盖住所在区域，居中显示标题、内容与底部操作区。
/// </summary>
public class FxModal : FxInPlaceOverlay
{
    public static readonly StyledProperty<double> ModalWidthProperty =
        AvaloniaProperty.Register<FxModal, double>(nameof(ModalWidth), 400d);

    public static readonly StyledProperty<bool> CloseOnScrimClickProperty =
        AvaloniaProperty.Register<FxModal, bool>(nameof(CloseOnScrimClick), true);

    public static readonly StyledProperty<object?> FooterContentProperty =
        AvaloniaProperty.Register<FxModal, object?>(nameof(FooterContent));

    static FxModal()
    {
        // Width changes after construction are pushed to the surface. The constructor copies only
        // the initial value.
        ModalWidthProperty.Changed.AddClassHandler<FxModal>((modal, e) => modal.Surface.Width = (double)e.NewValue!);
        // Only changes are forwarded. No footer content is set until FooterContent is first
        // assigned.
        FooterContentProperty.Changed.AddClassHandler<FxModal>((modal, e) => modal.Footer.Content = e.NewValue);
    }

    public FxModal()
    {
        Surface.Width = ModalWidth;
        Surface.HorizontalAlignment = HorizontalAlignment.Center;
        Surface.VerticalAlignment = VerticalAlignment.Center;
        Surface.CornerRadius = new CornerRadius(8);
    }

    public double ModalWidth
    {
        get => GetValue(ModalWidthProperty);
        set => SetValue(ModalWidthProperty, value);
    }

    public bool CloseOnScrimClick
    {
        get => GetValue(CloseOnScrimClickProperty);
        set => SetValue(CloseOnScrimClickProperty, value);
    }

    public object? FooterContent
    {
        get => GetValue(FooterContentProperty);
        set => SetValue(FooterContentProperty, value);
    }

    /// <summary>
    /// Lets the base overlay decide scrim presses from this styled property, so it can be set in
    /// XAML or bound.
    /// </summary>
    protected override bool CloseOnScrimPressed => CloseOnScrimClick;
}
