/*
 * Lays out the trade history list as a grid: the header in row 0 across both columns, a spacing
 * row 1, and in row 2 the stacked row slots beside the history track. The slots are row presenters
 * kept in _rows in the same order as the children of _rowsPanel. SetVisibleRowCount decides how
 * many there are and ApplyWindow decides what they show. Column layout and row height are pushed
 * to the header and to every slot whenever they change. The indicator depends on the show flag,
 * the snapshot-loaded flag, the slot count and the history count, and each setter of these
 * recomputes it.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.Widgets;

/// <summary>
/// The trade history list: an optional header row, a fixed number of row slots filled from the
/// visible window, one selected slot, and on the right a thin indicator of where the window sits
/// in the cached history. The owner moves the window; the list only shows it.
/// </summary>
internal sealed class TradeHistoryListView : Grid
{
    private const double HistoryIndicatorWidth = 5;

    private readonly FxGrid _header;
    /// <summary>
    /// Five captions, one per header column; ApplyHeaderLayout fills them by index from the column
    /// layout.
    /// </summary>
    private readonly FxTextBlock[] _headerTexts = new FxTextBlock[5];
    private readonly StackPanel _rowsPanel;
    private readonly Border _historyTrack;
    private readonly Border _historyThumb;
    private readonly List<TradeHistoryRowPresenter> _rows = [];
    private TradeHistoryColumnLayout _columnLayout = TradeHistoryColumnLayout.CreateDefault();
    private TradeHistoryVisibleWindowState _window = TradeHistoryVisibleWindowState.Empty;
    private double _rowHeight = 20;
    private double _headerHeight = 16;
    private int _selectedIndex = -1;
    private int _historyFirstIndex;
    private int _historySourceCount;
    private bool _showHistoryIndicator = true;
    private bool _isSnapshotLoaded;

    public TradeHistoryListView()
    {
        Focusable = true;
        // Row 0 holds the header, row 1 the header-body spacing and row 2 the slots; column 1 is
        // auto-sized so it takes only the track's width.
        RowDefinitions = new RowDefinitions("Auto,Auto,*");
        ColumnDefinitions = new ColumnDefinitions("*,Auto");

        _header = new FxGrid
        {
            ColumnSpacing = TradeHistoryColumnLayout.ColumnSpacing,
            Margin = new Thickness(TradeHistoryColumnLayout.HorizontalPadding, 0, TradeHistoryColumnLayout.RightPadding, 0)
        };
        for (int i = 0; i < _headerTexts.Length; i++)
        {
            var text = new FxTextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = i == 0 ? HorizontalAlignment.Left : HorizontalAlignment.Stretch,
                TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            TextBlockExtension.SetFontSizeKey(text, FontKeys.Smallest);
            TextBlockExtension.SetForegroundKey(text, "Brush.TextTertiary");
            _headerTexts[i] = text;
            // Each caption adds an Auto column here; ApplyHeaderLayout then passes the header grid
            // and the layout to TradeHistoryRowPresenter.ConfigureColumns.
            _header.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Auto));
            _header.Children.Add(text);
        }
        SetRow(_header, 0);
        SetColumnSpan(_header, 2);
        Children.Add(_header);

        _rowsPanel = new StackPanel
        {
            Orientation = Orientation.Vertical,
            Margin = new Thickness(TradeHistoryColumnLayout.SideBorderWidth / 2, 0, TradeHistoryColumnLayout.SideBorderWidth / 2, 0)
        };
        SetRow(_rowsPanel, 2);
        Children.Add(_rowsPanel);

        // The thumb is top-aligned, so UpdateHistoryIndicator places it through its top margin
        // alone.
        _historyThumb = new Border { VerticalAlignment = VerticalAlignment.Top };
        _historyThumb.SetBackgroundKey("Brush.Border12");
        _historyTrack = new Border
        {
            Width = HistoryIndicatorWidth,
            IsVisible = false,
            Child = _historyThumb
        };
        SetRow(_historyTrack, 2);
        SetColumn(_historyTrack, 1);
        Children.Add(_historyTrack);

        // Captions and header height are applied once here from the defaults; later changes go
        // through SetColumnLayout and HeaderHeight.
        ApplyHeaderLayout();
        ApplyHeaderHeight();
    }

    public double RowHeight
    {
        get => _rowHeight;
        set
        {
            // The new height reaches every slot and the indicator, whose track height is slot
            // count times row height.
            _rowHeight = value;
            foreach (var row in _rows)
            {
                row.ApplyLayout(_columnLayout, value);
            }
            UpdateHistoryIndicator();
        }
    }

    public double HeaderHeight
    {
        get => _headerHeight;
        set
        {
            _headerHeight = value;
            ApplyHeaderHeight();
        }
    }

    /// <summary>
    /// Space between the header and the first row.
    /// </summary>
    public double HeaderBodySpacing => 0;

    public bool IsHeaderVisible => _header.IsVisible;

    public bool ShowHistoryIndicator
    {
        get => _showHistoryIndicator;
        set
        {
            _showHistoryIndicator = value;
            UpdateHistoryIndicator();
        }
    }

    public int VisibleRowCount => _rows.Count;

    /// <summary>
    /// The selected slot, or -1. Setting an index outside the slots clears the selection.
    /// </summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // Out-of-range values become -1. With 3 slots, setting 5 clears the selection; the old
            // slot is deselected first whenever it still exists.
            int next = value >= 0 && value < _rows.Count ? value : -1;
            if (_selectedIndex >= 0 && _selectedIndex < _rows.Count)
            {
                _rows[_selectedIndex].SetSelected(false);
            }
            _selectedIndex = next;
            if (next >= 0)
            {
                _rows[next].SetSelected(true);
            }
            RefreshAutomation();
        }
    }

    public void SetHeaderVisible(bool visible)
    {
        _header.IsVisible = visible;
    }

    public void SetVisibleRowCount(int count)
    {
        // Negative counts are treated as zero.
        count = Math.Max(0, count);
        while (_rows.Count < count)
        {
            // Each new slot gets the current layout, row height and its index before it is
            // attached to the panel.
            var presenter = new TradeHistoryRowPresenter(OnRowPressed);
            presenter.ApplyLayout(_columnLayout, _rowHeight);
            presenter.SetRowIndex(_rows.Count);
            _rows.Add(presenter);
            _rowsPanel.Children.Add(presenter.Root);
        }
        // Slots are removed from the end of both lists together, so _rows[i] stays the presenter
        // of panel child i.
        while (_rows.Count > count)
        {
            _rows.RemoveAt(_rows.Count - 1);
            _rowsPanel.Children.RemoveAt(_rowsPanel.Children.Count - 1);
        }
        // A selection in a removed slot is dropped; that presenter has left the panel, so nothing
        // is left to deselect.
        if (_selectedIndex >= _rows.Count)
        {
            _selectedIndex = -1;
        }
        // Reapplied so newly added slots show the current window at once.
        ApplyWindow(_window);
    }

    public void SetColumnLayout(TradeHistoryColumnLayout layout)
    {
        _columnLayout = layout;
        ApplyHeaderLayout();
        foreach (var row in _rows)
        {
            row.ApplyLayout(layout, _rowHeight);
        }
        RefreshAutomation();
    }

    /// <summary>
    /// Fills the slots from the window; slots past its rows show the empty display.
    /// </summary>
    public void ApplyWindow(TradeHistoryVisibleWindowState state)
    {
        // A null state is treated as the empty window.
        _window = state ?? TradeHistoryVisibleWindowState.Empty;
        for (int i = 0; i < _rows.Count; i++)
        {
            // With 10 slots and a window of 4 rows, slots 0 to 3 show those rows and slots 4 to 9
            // show the empty display.
            var display = i < _window.Rows.Count ? _window.Rows[i].Display : TradeHistoryRowDisplay.Empty;
            // Indices are reset on every pass, so they always match slot positions.
            _rows[i].SetRowIndex(i);
            _rows[i].Apply(display);
        }
        RefreshAutomation();
    }

    public void ClearRows()
    {
        _window = TradeHistoryVisibleWindowState.Empty;
        // The history position and count are reset along with the rows, which hides the indicator.
        _historyFirstIndex = 0;
        _historySourceCount = 0;
        ApplyWindow(_window);
        UpdateHistoryIndicator();
    }

    public void SetHistoryWindow(int firstIndex, int sourceCount)
    {
        // Negative values are clamped to zero.
        _historyFirstIndex = Math.Max(0, firstIndex);
        _historySourceCount = Math.Max(0, sourceCount);
        UpdateHistoryIndicator();
    }

    /// <summary>
    /// The history indicator shows only once the first snapshot of the session has loaded.
    /// </summary>
    public void SetSnapshotLoaded(bool loaded)
    {
        _isSnapshotLoaded = loaded;
        UpdateHistoryIndicator();
    }

    private void OnRowPressed(int rowIndex)
    {
        SelectedIndex = rowIndex;
        // Taking focus after the press lets the list receive keyboard input for the new selection.
        Focus();
    }

    private void ApplyHeaderLayout()
    {
        for (int i = 0; i < _headerTexts.Length; i++)
        {
            _headerTexts[i].Text = _columnLayout.GetHeader(i);
        }
        TradeHistoryRowPresenter.ConfigureColumns(_header, _columnLayout);
    }

    private void ApplyHeaderHeight()
    {
        _header.Height = _headerHeight;
        // The spacing row follows HeaderBodySpacing, which is currently zero.
        RowDefinitions[1].Height = new GridLength(HeaderBodySpacing);
    }

    private void UpdateHistoryIndicator()
    {
        int visible = _rows.Count;
        // Shown only when enabled, once a snapshot has loaded, with at least one slot, and when
        // the history holds more rows than there are slots.
        bool show = _showHistoryIndicator && _isSnapshotLoaded && visible > 0 && _historySourceCount > visible;
        _historyTrack.IsVisible = show;
        if (!show)
        {
            return;
        }

        // Worked example: 10 slots of 20 give a 200 track; 50 rows give a 40 thumb; first index 20
        // of at most 40 gives top = 160 × 0.5 = 80.
        double trackHeight = visible * _rowHeight;
        // The minimum of 4 keeps the thumb visible for very long histories.
        double thumbHeight = Math.Max(4, trackHeight * visible / _historySourceCount);
        // The floor of 1 keeps the division in the next line away from zero.
        double maxFirst = Math.Max(1, _historySourceCount - visible);
        double top = (trackHeight - thumbHeight) * Math.Clamp(_historyFirstIndex / maxFirst, 0, 1);
        _historyThumb.Height = thumbHeight;
        _historyThumb.Margin = new Thickness(0, top, 0, 0);
    }

    private void RefreshAutomation()
    {
        // Only slots that actually hold a window row count as data rows for automation.
        int dataRows = Math.Min(_rows.Count, _window.Rows.Count);
        for (int i = 0; i < _rows.Count; i++)
        {
            _rows[i].UpdateAutomationMetadata(i, dataRows);
        }
    }
}
