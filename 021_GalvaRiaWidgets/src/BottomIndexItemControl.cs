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
    private const double ValueBlockWidth = 56;

    private readonly TextBlock _nameBlock;
    private readonly TextBlock _latestBlock;
    private readonly TextBlock _riseBlock;
    private readonly Border _hoverBackground;
    private readonly BottomIndexItemViewModel _viewModel;
    private bool _isCompact;
    private bool _isConnected = true;
    private double _reservedWidth = double.NaN;

    public Security Security { get; }

    /// <summary>
    /// Width the item needs to show all its text on one line: paddings, the name, both values and
    /// the gaps between them.
    /// </summary>
    public double ReservedWidth
    {
        get
        {
            if (double.IsNaN(_reservedWidth))
                _reservedWidth = ComputeReservedWidth();
            return _reservedWidth;
        }
    }

    /// <summary>Raised when <see cref="ReservedWidth"/> changes, e.g. a longer price text.</summary>
    public event EventHandler? ReservedWidthChanged;

    /// <summary>
    /// Compact items size the value blocks to their text instead of the fixed aligned width.
    /// </summary>
    public void SetCompact(bool compact)
    {
        if (_isCompact == compact) return;
        _isCompact = compact;
        foreach (var block in new[] { _latestBlock, _riseBlock })
        {
            block.MinWidth = compact ? 0 : ValueBlockWidth;
            block.Width = compact ? double.NaN : ValueBlockWidth;
        }

        RefreshReservedWidth();
    }

    /// <summary>
    /// While the quote feed is disconnected the values are shown in the neutral secondary brush.
    /// </summary>
    public void SetConnected(bool connected)
    {
        if (_isConnected == connected) return;
        _isConnected = connected;
        ApplyBrushes();
    }

    private double ComputeReservedWidth()
    {
        double Value(TextBlock block) => _isCompact ? block.MeasureUnwrappedTextWidth() : ValueBlockWidth;
        return ItemHorizontalPadding * 2 + _nameBlock.MeasureUnwrappedTextWidth()
            + Value(_latestBlock) + Value(_riseBlock) + ItemTextSpacing * 2;
    }

    private void RefreshReservedWidth()
    {
        double old = _reservedWidth;
        _reservedWidth = ComputeReservedWidth();
        if (!old.Equals(_reservedWidth))
            ReservedWidthChanged?.Invoke(this, EventArgs.Empty);
    }

    public BottomIndexItemControl(BottomIndexSpec spec, BottomIndexItemViewModel viewModel,
        BottomIndexPresentationOptions? presentation = null)
    {
        Security = spec.Security;
        _viewModel = viewModel;
        _nameBlock = CreateNameBlock(spec.Name);
        if (!string.IsNullOrEmpty(presentation?.NameBrushKey))
            _nameBlock.SetForegroundKey(presentation.NameBrushKey);
        // Value blocks have a fixed width, so rows stay aligned as numbers change length.
        _latestBlock = CreateValueBlock(ValueBlockWidth, FontWeight.Normal);
        _riseBlock = CreateValueBlock(ValueBlockWidth, FontWeight.Normal);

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
        // Text values update through the bindings; a text change can change the reserved width.
        if (string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.Name), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.LatestText), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.RiseText), StringComparison.Ordinal))
            Avalonia.Threading.Dispatcher.UIThread.Post(RefreshReservedWidth);

        // Only brush key changes repaint here.
        if (string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.LatestBrushKey), StringComparison.Ordinal)
            || string.Equals(e.PropertyName, nameof(BottomIndexItemViewModel.RiseBrushKey), StringComparison.Ordinal))
            ApplyBrushes();
    }

    private void ApplyBrushes()
    {
        SetTextBrush(_latestBlock, _isConnected ? _viewModel.LatestBrushKey : string.Empty, "Brush.TextSecondary");
        SetTextBrush(_riseBlock, _isConnected ? _viewModel.RiseBrushKey : string.Empty, "Brush.TextSecondary");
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
        _hoverBackground.Background = Themes.Brushes["Brush.SurfaceSecondary"];
    }

    private void OnPointerExited(object? sender, PointerEventArgs e)
    {
        _hoverBackground.Background = Brushes.Transparent;
    }
}
