/*
 * Declares a templated container for popover content and an immutable result type for a prompt.
 * The surface exposes content plus border, background, corner and padding properties for its
 * template. Whenever its content changes, it toggles the :empty and :has-content pseudo-classes
 * and reapplies fixed automation text. The result pairs a dialog outcome with optional input text.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;


namespace GalvaRia.UI
{
    /// <summary>
    /// Popover 内容壳承载层。
    /// </summary>
    public class GalvaRiaPopoverSurface : GalvaRiaTemplatedControl
    {
        private const string PseudoEmpty = ":empty";
        private const string PseudoHasContent = ":has-content";

        /// <summary>
        /// Only this property has a change handler, so the pseudo-classes track content alone.
        /// Changes to brushes and thickness go straight to the template without running
        /// RefreshState.
        /// </summary>
        public static readonly StyledProperty<object?> SurfaceContentProperty =
            AvaloniaProperty.Register<GalvaRiaPopoverSurface, object?>(
                nameof(SurfaceContent));

        /// <summary>
        /// AddOwner reuses Border's existing properties rather than registering new ones, so these
        /// keep Border's defaults and property identity.
        /// </summary>
        public static readonly StyledProperty<IBrush?> SurfaceBackgroundProperty =
            Border.BackgroundProperty.AddOwner<GalvaRiaPopoverSurface>();

        public static readonly StyledProperty<IBrush?> SurfaceBorderBrushProperty =
            Border.BorderBrushProperty.AddOwner<GalvaRiaPopoverSurface>();

        public static readonly StyledProperty<Thickness> SurfaceBorderThicknessProperty =
            Border.BorderThicknessProperty.AddOwner<GalvaRiaPopoverSurface>();

        public static readonly StyledProperty<CornerRadius> SurfaceCornerRadiusProperty =
            Border.CornerRadiusProperty.AddOwner<GalvaRiaPopoverSurface>();

        /// <summary>
        /// Unlike the border-related properties, padding is registered freshly for this class, so
        /// its default is an empty Thickness.
        /// </summary>
        public static readonly StyledProperty<Thickness> SurfacePaddingProperty =
            AvaloniaProperty.Register<GalvaRiaPopoverSurface, Thickness>(
                nameof(SurfacePadding));

        public object? SurfaceContent
        {
            get => GetValue(SurfaceContentProperty);
            set => SetValue(SurfaceContentProperty, value);
        }

        public IBrush? SurfaceBackground
        {
            get => GetValue(SurfaceBackgroundProperty);
            set => SetValue(SurfaceBackgroundProperty, value);
        }

        public IBrush? SurfaceBorderBrush
        {
            get => GetValue(SurfaceBorderBrushProperty);
            set => SetValue(SurfaceBorderBrushProperty, value);
        }

        public Thickness SurfaceBorderThickness
        {
            get => GetValue(SurfaceBorderThicknessProperty);
            set => SetValue(SurfaceBorderThicknessProperty, value);
        }

        public CornerRadius SurfaceCornerRadius
        {
            get => GetValue(SurfaceCornerRadiusProperty);
            set => SetValue(SurfaceCornerRadiusProperty, value);
        }

        public Thickness SurfacePadding
        {
            get => GetValue(SurfacePaddingProperty);
            set => SetValue(SurfacePaddingProperty, value);
        }

        /// <summary>
        /// This is a plain computed property with no change notification. Bindings should watch
        /// SurfaceContent or the pseudo-classes instead.
        /// </summary>
        public bool HasSurfaceContent => SurfaceContent is not null;

        static GalvaRiaPopoverSurface()
        {
            SurfaceContentProperty
                .Changed
                .AddClassHandler<GalvaRiaPopoverSurface>((surface, _) => surface.RefreshState());
        }

        public GalvaRiaPopoverSurface()
        {
            Classes.Set("galvaria-popover-surface", true);
            // Called in the constructor so the card starts with :empty set before any content
            // arrives.
            RefreshState();
        }

        private void RefreshState()
        {
            bool hasContent = SurfaceContent is not null;
            // The two pseudo-classes are always opposites; exactly one of them is set.
            PseudoClasses.Set(PseudoEmpty, !hasContent);
            PseudoClasses.Set(PseudoHasContent, hasContent);
            // The automation name and help text are constant, so resetting them on every content
            // change has no visible effect beyond the first call.
            AutomationProperties.SetName(this, "浮层内容容器");
            AutomationProperties.SetHelpText(this, "承载浮层正文和操作区");
        }
    }

    /// <summary>
    /// 标识 Prompt 最终的确认结果。
    /// </summary>
    public sealed class FenveNormptResult
    {
        /// <summary>
        /// 使用对话框结果和输入文本初始化。
        /// </summary>
        public FenveNormptResult(GalvaRiaDialogResult dialogResult, string? text)
        {
            // Text is stored as given, even when the dialog was not confirmed, and it may be null.
            DialogResult = dialogResult;
            Text = text;
        }

        /// <summary>
        /// 获取对话框结果。
        /// </summary>
        public GalvaRiaDialogResult DialogResult { get; }

        /// <summary>
        /// 获取用户输入文本。
        /// </summary>
        public string? Text { get; }

        /// <summary>
        /// 获取是否确认。
        /// </summary>
        public bool IsConfirmed => DialogResult == GalvaRiaDialogResult.Confirmed;
    }
}
