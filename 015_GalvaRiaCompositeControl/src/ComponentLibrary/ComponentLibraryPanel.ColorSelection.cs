/*
 * Declares small nested data types for the component library panel and a borderless color picker
 * window. The picker seeds a ColorView from the caller's color and places it in themed borders
 * above cancel and apply buttons. The window reports back only through its close result: cancel
 * closes with null, and apply closes with the chosen color as a hex string. The window's own
 * chrome is removed and its background made transparent, so the rounded root border is the visible
 * frame.
 */
using GalvaRia.UI;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System.Runtime.InteropServices;
using System.Text.Json;

using Avalonia.Threading;using Avalonia.Markup.Xaml;
namespace GalvaRia.CompositeControl.ComponentLibrary;

internal sealed partial class ComponentLibraryPanel : Border
{
    private sealed partial record ClientImpactItem
    {
    }

    /// <summary>
    /// Positional record, so equality compares all nine values, including the Snapshot reference
    /// and the three counters.
    /// </summary>
    private sealed record ThemeReleaseRecord(string VersionId, string Title, string ThemeId, DateTime CreatedAt, int ChangeCount, int RiskCount, int WarningCount, int ImpactCount, WorkbenchSnapshot Snapshot);

    /// <summary>
    /// The list members compare by reference under record equality, so two snapshots with equal
    /// list contents but separate list instances are not equal.
    /// </summary>
    private sealed record TokenPreviewSnapshot(
        string TokenName,
        string Description,
        string Kind,
        string DefaultValue,
        string CurrentValue,
        string DefaultReference,
        string CurrentReference,
        string DefaultColor,
        string CurrentColor,
        bool IsOverridden,
        IReadOnlyList<string> DirectBindings,
        IReadOnlyList<string> DerivedBindings,
        IReadOnlyList<string> AffectedTokens);

    private sealed class ThemeSwitchOption
    {
        public ThemeSwitchOption(string id, string displayName)
        {
            Id = id;
            DisplayName = displayName;
        }

        public string Id { get; }

        public string DisplayName { get; }

        /// <summary>
        /// Controls that render items through ToString show the display name here, while the Id
        /// stays available for lookups.
        /// </summary>
        public override string ToString()
        {
            return DisplayName;
        }
    }

    private sealed class ColorSelectionWindow : Window
    {
        private readonly ColorView _colorView;

        public ColorSelectionWindow(string currentColor)
        {
            ThemeMetricAutoBinder.EnableFor(this);
            Width = 360;
            Height = 520;
            CanResize = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Together with the next two lines, this hides the native title bar and frame, so only
            // the root border's corner radius and brushes shape the window's look.
            ExtendClientAreaToDecorationsHint = true;
            WindowDecorations = WindowDecorations.None;
            Background = Brushes.Transparent;

            // When TryNormalizeColor fails, the fixed fallback literal is parsed instead, so
            // Color.Parse only ever receives either the normalized string or that literal.
            _colorView = new FxColorView
            {
                Color = Color.Parse(TryNormalizeColor(currentColor, out var normalized) ? normalized! : "#00000000"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };

            var cancelButton = new FxButton { Content = "取消" };
            // Closing with null lets the caller tell a cancel apart from an applied color.
            cancelButton.Click += (_, _) => Close(null);

            var applyButton = new FxButton
            {
                Content = "应用",
                Variant = GalvaRiaButtonVariant.Primary
            };
            applyButton.Click += OnApplyClick;

            var titleText = new FxTextBlock
            {
                Text = "选择颜色",
                FontWeight = FontWeight.SemiBold
            };
            // Brushes are set by theme key rather than as fixed values, so the title, host and
            // root follow the active theme.
            TextBlockExtension.SetForegroundKey(titleText, "Brush.TextPrimary");

            // The fixed 400 height together with the window's fixed 520 height and disabled
            // resizing leaves room for the title and button row.
            var colorHost = new FxBorder
            {
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(10.0),
                Height = 400.0,
                Child = _colorView
            };
            BorderExtension.SetBackgroundKey(colorHost, "Brush.SurfacePrimary");
            BorderExtension.SetBorderBrushKey(colorHost, "Brush.Border04");

            var root = new FxBorder
            {
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(10.0),
                Padding = new Thickness(14.0),
                Child = new FxStackPanel
                {
                    Spacing = 12.0,
                    Children =
                    {
                        titleText,
                        colorHost,
                        new FxStackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right,
                            Spacing = 8.0,
                            Children =
                            {
                                cancelButton,
                                applyButton
                            }
                        }
                    }
                }
            };
            BorderExtension.SetBackgroundKey(root, "Brush.SurfaceSecondary");
            BorderExtension.SetBorderBrushKey(root, "Brush.Border04");

            Content = root;
        }

        /// <summary>
        /// Reads the ColorView's current color only when the apply button is clicked, so
        /// intermediate picks never reach the caller.
        /// </summary>
        private void OnApplyClick(object? sender, RoutedEventArgs e)
        {
            // The packed ARGB value is written as eight hex digits with alpha first, so
            // "#ff3366cc" is returned as "#FF3366CC". Callers always get an eight-digit uppercase
            // ARGB string, whatever format was passed in.
            Close(("#" + _colorView.Color.ToUInt32().ToString("X8")).ToUpperInvariant());
        }
    }
}
