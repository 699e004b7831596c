/*
 * Shows a fixed-size popup with a grid of catalog glyphs, five per row, above an insert button.
 * Pressing a slot records its catalog index in _selectedIndex, highlights that slot's border and
 * enables the button. A double press, or a click on the enabled button, passes a quoted token
 * built from the selected index to the insert callback and then calls the close callback.
 * _selectedIndex is the state the press handler and the button handler share, so the button has
 * nothing to insert until a slot has been pressed.
 */
using System;
using System.Collections.Generic;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets.Chart.IndicatorEditor;

internal sealed class IndicatorIconMenuPanel : FxBorder
{
    private const double PanelWidth = 184;
    private const double PanelContentHeight = 292;
    private const double IconSlotSize = 24;
    /// <summary>
    /// Means nothing is selected; InsertSelection ignores it, and the button stays disabled while
    /// it holds.
    /// </summary>
    internal const int InitialSelectedIndex = -1;
    internal const int IconColumnCount = 5;
    internal static IReadOnlyList<string> Icons => IndicatorIconGlyphCatalog.Glyphs;
    /// <summary>
    /// Filled in catalog order, so a slot's position here equals the index in its Tag;
    /// UpdateSelection relies on this when it compares i with index.
    /// </summary>
    private readonly List<FxBorder> _iconSlots = [];
    private readonly Action<string> _insertFormula;
    private readonly Action _closeParentMenu;
    private readonly FxButton _insertButton;
    private int _selectedIndex = InitialSelectedIndex;

    public IndicatorIconMenuPanel(Action<string> insertFormula, Action closeParentMenu)
    {
        // Both callbacks are later invoked without further null checks, so they are rejected here.
        ArgumentNullException.ThrowIfNull(insertFormula);
        ArgumentNullException.ThrowIfNull(closeParentMenu);
        _insertFormula = insertFormula;
        _closeParentMenu = closeParentMenu;
        Width = PanelWidth;
        Height = PanelContentHeight;
        Margin = new Avalonia.Thickness(0, 2);
        // Starts disabled; only UpdateSelection enables it, once a valid slot is chosen.
        _insertButton = new FxButton
        {
            Content = "插入图标",
            Variant = GalvaRiaButtonVariant.Primary,
            Size = GalvaRiaControlSize.Medium,
            Height = 32,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            IsEnabled = false,
        };
        ContentControlExtension.SetBackgroundKey(_insertButton, "Brush.SurfaceButtonBrand10");
        ContentControlExtension.SetForegroundKey(_insertButton, "Brush.TextBrand");
        _insertButton.Click += OnInsertIcon;
        Child = BuildContent();
    }

    private Control BuildContent()
    {
        // The row heights 244 and 48 add up to PanelContentHeight (292), so the icon area and the
        // button row fill the panel exactly.
        FxGrid grid = new()
        {
            RowDefinitions = new RowDefinitions("244,48"),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
        };
        FxBorder gridBox = new()
        {
            Padding = new Avalonia.Thickness(12, 8),
            Child = BuildIconGrid(),
        };
        grid.Children.Add(gridBox);

        FxBorder actionBox = new()
        {
            Padding = new Avalonia.Thickness(12, 8),
            Child = _insertButton,
        };
        Grid.SetRow(actionBox, 1);
        grid.Children.Add(actionBox);
        return grid;
    }

    private Control BuildIconGrid()
    {
        FxStackPanel iconPanel = new()
        {
            Orientation = Orientation.Vertical,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // Ceiling division: with 23 glyphs, (23 + 4) / 5 gives 5 rows, and the last row holds 3
        // slots. An empty catalog gives 0 rows.
        int rowCount = (Icons.Count + IconColumnCount - 1) / IconColumnCount;
        for (int row = 0; row < rowCount; row++)
        {
            FxStackPanel rowPanel = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            for (int column = 0; column < IconColumnCount; column++)
            {
                int index = row * IconColumnCount + column;
                // Stops filling the short last row once the catalog runs out.
                if (index >= Icons.Count)
                {
                    break;
                }

                FxTextBlock glyph = new()
                {
                    Text = Icons[index],
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                TextBlockExtension.SetFontSizeKey(glyph, FontKeys.Big);
                TextBlockExtension.SetForegroundKey(glyph, "Brush.TextPrimary");
                // Tag carries the catalog index, which OnIconPressed reads back to know which
                // glyph was pressed.
                FxBorder host = new()
                {
                    Width = IconSlotSize,
                    Height = IconSlotSize,
                    Tag = index,
                    Child = glyph,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                ThemeMetricExtension.SetBorderThicknessMetric(host, ComponentMetricKeys.BorderSm);
                ThemeMetricExtension.SetCornerRadiusMetric(host, ComponentMetricKeys.RadiusSm);
                // Unselected slots keep a transparent border, so selecting one only swaps the
                // brush key.
                BorderExtension.SetBorderBrushKey(host, "Brush.Transparent");
                host.PointerPressed += OnIconPressed;
                _iconSlots.Add(host);
                rowPanel.Children.Add(host);
            }

            iconPanel.Children.Add(rowPanel);
        }

        return iconPanel;
    }

    private void OnIconPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not FxBorder { Tag: int index })
        {
            return;
        }

        UpdateSelection(index);
        // The selection is updated first, so a double press inserts the slot just pressed.
        if (e.ClickCount >= 2)
        {
            InsertSelection();
        }

        // Marks the press as handled so it is not processed further up the tree.
        e.Handled = true;
    }

    private void UpdateSelection(int index)
    {
        if (index < 0 || index >= Icons.Count)
        {
            return;
        }

        _selectedIndex = index;
        _insertButton.IsEnabled = true;
        // Every slot is repainted, leaving only the chosen one with the active brush.
        for (int i = 0; i < _iconSlots.Count; i++)
        {
            BorderExtension.SetBorderBrushKey(_iconSlots[i], i == index ? "Brush.BorderActive" : "Brush.Transparent");
        }
    }

    private void OnInsertIcon(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        InsertSelection();
    }

    private void InsertSelection()
    {
        if (_selectedIndex < 0 || _selectedIndex >= Icons.Count)
        {
            return;
        }

        // The token is one-based and includes single quotes: index 0 yields 'ICO1'.
        _insertFormula($"'ICO{_selectedIndex + 1}'");
        // The parent menu is closed only after the formula text has been handed over.
        _closeParentMenu();
    }
}
