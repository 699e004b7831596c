using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

internal sealed class BottomIndexItemControl : Border
{
    private const string PlaceholderText = "--";
    private static readonly string ItemFontSizeKey = FontKeys.Smaller;
    private const double ItemTextSpacing = 5;
    private const double ItemHorizontalPadding = 6;
    private const double ValueTextVerticalOffset = 1;
    private const double TextLineHeightPadding = 2;

    private readonly TextBlock _nameBlock;
    private readonly TextBlock _latestBlock;
    private readonly TextBlock _riseBlock;
    private readonly Border _hoverBackground;
    private readonly BottomIndexItemViewModel _viewModel;

    public Security Security { get; }

    public BottomIndexItemControl(BottomIndexSpec spec, BottomIndexItemViewModel viewModel)
    {
        Security = spec.Security;
        _viewModel = viewModel;
        _nameBlock = CreateNameBlock(spec.Name);
        // Value blocks have a fixed width, so rows stay aligned as numbers change length.
        _latestBlock = CreateValueBlock(56, FontWeight.Normal);
        _riseBlock = CreateValueBlock(56, FontWeight.Normal);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = ItemTextSpacing,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                _nameBlock,
                _latestBlock,
                _riseBlock
            }
        };
        _hoverBackground = new FxBorder
        {
            Padding = new(ItemHorizontalPadding, 0, ItemHorizontalPadding, 0),
            CornerRadius = new(4),
            Background = Brushes.Transparent,
            Child = content
        };

        Child = _hoverBackground;
        Background = Brushes.Transparent;
        Height = 30;
        Cursor = new(StandardCursorType.Hand);
        DataContext = viewModel;
        _nameBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(BottomIndexItemViewModel.Name)));
        _latestBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(BottomIndexItemViewModel.LatestText)));
        _riseBlock.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(BottomIndexItemViewModel.RiseText)));
        ApplyBrushes();

        PointerEntered += OnPointerEntered;
        PointerExited += OnPointerExited;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// Unhooks from the view model, which may outlive this control, so the detached control is not
    /// kept alive or repainted.
    /// </summary>
    protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
    {
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        base.OnDetachedFromVisualTree(e);
    }

    private static TextBlock CreateNameBlock(string text)
    {
        var textBlock = new FxTextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center };
        ApplyTextTypography(textBlock);
        textBlock.SetForegroundKey("Brush.TextPrimary");
        return textBlock;
    }

    private static TextBlock CreateValueBlock(double minWidth, FontWeight fontWeight)
    {
        var textBlock = new FxTextBlock
        {
            Text = PlaceholderText,
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = fontWeight,
            TextAlignment = TextAlignment.Right,
            MinWidth = minWidth,
            Width = minWidth,
            Margin = new(0, ValueTextVerticalOffset, 0, 0)
        };
        ApplyTextTypography(textBlock);
        textBlock.Bind(TextBlock.FontFamilyProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(FxComponentThemeTokens.FontFamilyKey("avalonia.text.number", "FontFamily")));
        textBlock.SetForegroundKey("Brush.TextSecondary");
        return textBlock;
    }

    private static void ApplyTextTypography(TextBlock textBlock)
    {
        textBlock.SetFontSizeKey(ItemFontSizeKey);
        // The line height follows the themed font size plus a small pad, so all three blocks in a
        // row line up.
        textBlock.LineHeight = Themes.Fonts[ItemFontSizeKey] + TextLineHeightPadding;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only brush key changes repaint here; text values update through the bindings.
        if (string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.LatestBrushKey), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.RiseBrushKey), StringComparison.Ordinal))
            ApplyBrushes();
    }

    private void ApplyBrushes()
    {
        SetTextBrush(_latestBlock, _viewModel.LatestBrushKey, "Brush.TextSecondary");
        SetTextBrush(_riseBlock, _viewModel.RiseBrushKey, "Brush.TextSecondary");
    }

    private static void SetTextBrush(TextBlock textBlock, string brushKey, string fallbackKey)
    {
        if (!TryResolveBrush(brushKey, out var brush))
            brush = Themes.Brushes[fallbackKey];
        textBlock.Foreground = brush;
    }

    /// <summary>
    /// A missing or failing theme key yields false instead of throwing, so SetTextBrush can fall
    /// back to the secondary text brush.
    /// </summary>
    private static bool TryResolveBrush(string brushKey, out IBrush? brush)
    {
        brush = null;

        if (string.IsNullOrWhiteSpace(brushKey))
            return false;

        try
        {
            brush = Themes.Brushes[brushKey];
            return true;
        }
        catch
        {
            return false;
        }
    }

    private void OnPointerEntered(object? sender, PointerEventArgs e)
    {
        _hoverBackground.Background = (IBrush)Themes.Brushes["Brush.SurfaceSecondary"];
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _hoverBackground.Background = Brushes.Transparent;
    }
}
