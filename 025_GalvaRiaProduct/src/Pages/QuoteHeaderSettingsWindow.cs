/*
 * Hosts a modal-style editor for choosing and ordering the quote header fields of each editable
 * category. Changes go into a per-category draft list of field keys, which the navigation, the two
 * lists, the add/remove buttons, arrow keys and drag-and-drop all change in place. After each
 * change the lists are rebuilt from the draft. Saving hands only the categories that differ from
 * their defaults to the injected callback. The window closes only when that callback reports
 * success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.VisualTree;
using GalvaRia.Business.Formatting;
using GalvaRia.Logging;
using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal sealed class QuoteHeaderSettingsWindow : GalvaRiaWindow
{
    /// <summary>
    /// Draft selection per category key, held in ordinal order; list order is display order. Every
    /// edit mutates these lists, and nothing reaches the callback until a save.
    /// </summary>
    private readonly Dictionary<string, List<string>> _draft;
    /// <summary>
    /// Receives category key to field-key array and returns whether the save succeeded; false or an
    /// exception keeps the window open and shows the error text.
    /// </summary>
    private readonly Func<Dictionary<string, string[]>, Task<bool>> _save;
    private readonly FxStackPanel _available, _visible;
    private readonly FxScrollViewer _availableScroll, _visibleScroll;
    private readonly FxStackPanel _navigation;
    private readonly FxButton _saveButton, _restoreButton;
    private readonly FxTextBlock _error;
    private QuoteHeaderFieldCatalog.Category _category;
    /// <summary>
    /// Key of the field currently being dragged; while non-null a second drag, drag-over handling
    /// from other sources, and saving are all ignored.
    /// </summary>
    private string? _dragging;
    /// <summary>
    /// Row currently highlighted as the drop target, tracked so its highlight survives pointer-exit
    /// and can be cleared when the target changes or the drag ends.
    /// </summary>
    private FxBorder? _dropTarget;
    /// <summary>
    /// True while the save callback runs; blocks closing, Escape and repeated saves.
    /// </summary>
    private bool _saving;

    /// <summary>
    /// App-specific string format that carries the dragged field key inside the data transfer.
    /// </summary>
    private static readonly DataFormat<string> FieldDragFormat = DataFormat.CreateStringApplicationFormat("galvaria-quote-header-field");

    public QuoteHeaderSettingsWindow(
        QuoteHeaderFieldCatalog.Category category,
        IReadOnlyDictionary<string, string[]>? preferences,
        Func<Dictionary<string, string[]>, Task<bool>> save)
        : base("盘口设置", null, 720, 520)
    {
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _category = category;
        // Each editable category starts from the account's saved keys, or its defaults.
        _draft = QuoteHeaderFieldCatalog.Editable.ToDictionary(
            item => item.Key,
            item => QuoteHeaderPreferences.ResolveFields(item, preferences).Select(field => field.Key).ToList(),
            StringComparer.Ordinal);
        _available = new FxStackPanel { Orientation = Orientation.Vertical };
        _visible = new FxStackPanel { Orientation = Orientation.Vertical };
        _availableScroll = CreateList(_available);
        _visibleScroll = CreateList(_visible);
        _navigation = new FxStackPanel { Orientation = Orientation.Vertical, Width = 140 };
        _saveButton = new FxButton { Content = "保存", Variant = GalvaRiaButtonVariant.Primary };
        _restoreButton = new FxButton { Content = "恢复默认", Variant = GalvaRiaButtonVariant.Secondary };
        // Starts hidden; SaveAsync shows it only after a failed save and hides it again when the
        // next save starts.
        _error = new FxTextBlock { Text = "保存失败，请稍后重试", IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        TextBlockExtension.SetForegroundKey(_error, "Brush.StatusError100");
        _saveButton.Click += OnSaveClick;
        _restoreButton.Click += OnRestoreClick;

        FxGrid lists = new() { ColumnDefinitions = new ColumnDefinitions("*,*") };
        ThemeMetricExtension.SetColumnSpacingMetric(lists, ComponentMetricKeys.GapMd);
        Control availablePanel = CreatePanel("可选字段", _availableScroll);
        Control visiblePanel = CreatePanel("显示字段", _visibleScroll);
        Grid.SetColumn(visiblePanel, 1);
        lists.Children.Add(availablePanel);
        lists.Children.Add(visiblePanel);

        FxStackPanel footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        footer.Children.Add(_error);
        footer.Children.Add(_restoreButton);
        footer.Children.Add(_saveButton);

        FxGrid body = new() { RowDefinitions = new RowDefinitions("*,Auto") };
        ThemeMetricExtension.SetRowSpacingMetric(body, ComponentMetricKeys.GapMd);
        body.Children.Add(lists);
        Grid.SetRow(footer, 1);
        body.Children.Add(footer);

        FxGrid root = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        ThemeMetricExtension.SetColumnSpacingMetric(root, ComponentMetricKeys.GapMd);
        ThemeMetricExtension.SetMarginMetrics(root, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginMd);
        root.Children.Add(_navigation);
        Grid.SetColumn(body, 1);
        root.Children.Add(body);
        WindowContent = root;

        // Closing is vetoed while saving, and Escape closes the window without calling the save
        // callback.
        Closing += OnWindowClosing;
        KeyDown += OnWindowKeyDown;
        RefreshNavigation();
        RefreshRows();
    }

    /// <summary>
    /// Horizontal scrolling is disabled so rows are limited to the panel width and long labels trim
    /// with an ellipsis instead of widening the list.
    /// </summary>
    private static FxScrollViewer CreateList(Control content)
    {
        FxScrollViewer list = new()
        {
            Content = content,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
        };
        ScrollViewerExtension.SetBackgroundKey(list, "Brush.Transparent");
        return list;
    }

    private static Control CreatePanel(string title, FxScrollViewer content)
    {
        FxTextBlock header = new() { Text = title };
        TextBlockExtension.SetFontSizeKey(header, FontKeys.Normal);
        FxGrid grid = new()
        {
            RowDefinitions = new RowDefinitions("Auto,*")
        };
        ThemeMetricExtension.SetRowSpacingMetric(grid, ComponentMetricKeys.GapMd);
        grid.Children.Add(header);
        Grid.SetRow(content, 1);
        grid.Children.Add(content);
        FxBorder panel = new()
        {
            Child = grid
        };
        BorderExtension.SetBackgroundKey(panel, "Brush.SurfaceQuaternaryTrans");
        ThemeMetricExtension.SetPaddingMetrics(panel, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd, ComponentMetricKeys.PaddingMd);
        ThemeMetricExtension.SetCornerRadiusMetric(panel, ComponentMetricKeys.RadiusMd);
        return panel;
    }

    /// <summary>
    /// Rebuilds every navigation entry from scratch so the selected styling follows _category.
    /// Because the old buttons are discarded, restoreFocus moves keyboard focus onto the newly
    /// built selected entry.
    /// </summary>
    private void RefreshNavigation(bool restoreFocus = false)
    {
        _navigation.Children.Clear();
        FxTextBlock title = new()
        {
            Text = "盘口设置"
        };
        TextBlockExtension.SetFontSizeKey(title, FontKeys.Big);
        ThemeMetricExtension.SetMarginMetrics(title, ComponentMetricKeys.MarginSm, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginMd);
        _navigation.Children.Add(title);

        foreach (QuoteHeaderFieldCatalog.Category category in QuoteHeaderFieldCatalog.Editable)
        {
            bool selected = category == _category;
            FxTextBlock content = new()
            {
                Text = category.Title,
                FontWeight = selected ? FontWeight.Medium : FontWeight.Normal,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            TextBlockExtension.SetFontSizeKey(content, FontKeys.Smaller);
            TextBlockExtension.SetForegroundKey(content, selected ? "Brush.TextPrimary" : "Brush.TextSecondary");
            ThemeMetricExtension.SetMarginMetrics(content, ComponentMetricKeys.MarginMd, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone, ComponentMetricKeys.MarginNone);
            FxButton item = new()
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                BorderThickness = default,
                UseHoverOverlay = true
            };
            AutomationProperties.SetName(item, category.Title);
            ThemeMetricExtension.SetCornerRadiusMetric(item, ComponentMetricKeys.RadiusSm);
            item.Bind(FxButton.NormalBackgroundProperty, new DynamicResourceExtension(selected ? "Brush.SurfaceHover" : "Brush.Transparent"));
            item.Click += (_, _) =>
            {
                // Clicking the active category is a no-op, so its scroll positions and focus are
                // kept.
                if (category == _category)
                    return;
                _category = category;
                // Both lists are reset to the top because the new category's rows replace the old
                // ones.
                _availableScroll.Offset = default;
                _visibleScroll.Offset = default;
                RefreshNavigation(restoreFocus: true);
                RefreshRows();
            };
            // The text block is layered over the button and is not hit-testable, so pointer clicks
            // fall through to the button underneath.
            _navigation.Children.Add(new FxGrid
            {
                Children =
                {
                    item,
                    content
                }
            });
            if (selected && restoreFocus)
                item.Focus();
        }
    }

    /// <summary>
    /// Rebuilds both lists from the current category's draft. focusKey names the field whose
    /// control should take focus after the rebuild, so keyboard users stay on the row they just
    /// moved or toggled.
    /// </summary>
    private void RefreshRows(string? focusKey = null)
    {
        _available.Children.Clear();
        _visible.Children.Clear();
        List<string> keys = _draft[_category.Key];
        Dictionary<string, QuoteHeaderField> fields = _category.Fields.ToDictionary(field => field.Key, StringComparer.Ordinal);
        // Available fields keep the catalog's order, while visible fields follow the draft order.
        foreach (QuoteHeaderField field in fields.Values.Where(field => !keys.Contains(field.Key)))
            _available.Children.Add(CreateRow(field, selected: false, focusKey));
        foreach (string key in keys)
            _visible.Children.Add(CreateRow(fields[key], selected: true, focusKey));
        // Restore is enabled whenever order or membership differs from the defaults. For example,
        // the defaults [a,b] against a draft of [b,a] still enables it.
        _restoreButton.IsEnabled = !keys.SequenceEqual(_category.Default.Select(field => field.Key));
    }

    /// <summary>
    /// Builds one row. Visible rows also get a drag handle, arrow-key reordering, and drop
    /// handling. The row's controls only capture the field and the selected flag; the draft list is
    /// looked up again on each event.
    /// </summary>
    private Control CreateRow(QuoteHeaderField field, bool selected, string? focusKey)
    {
        FxGrid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto")
        };
        ThemeMetricExtension.SetColumnSpacingMetric(grid, ComponentMetricKeys.GapXs);
        FxButton action = CreateIcon(selected ? IconKeys.CommonMinusCircle : IconKeys.CommonAddCircle, $"{(selected ? "移除" : "添加")}{field.Label}");
        // Toggling the field rebuilds the lists, and focus follows the field to its new row in the
        // other list.
        action.Click += (_, _) =>
        {
            List<string> keys = _draft[_category.Key];
            if (selected)
                keys.Remove(field.Key);
            else
                keys.Add(field.Key);
            RefreshRows(field.Key);
        };
        FxTextBlock label = new()
        {
            Text = field.Label,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        TextBlockExtension.SetFontSizeKey(label, FontKeys.Smaller);
        ToolTip.SetTip(label, field.Label);
        Grid.SetColumn(label, 1);
        grid.Children.Add(action);
        grid.Children.Add(label);
        FxBorder row = new()
        {
            Child = grid
        };
        ThemeMetricExtension.SetCornerRadiusMetric(row, ComponentMetricKeys.RadiusSm);
        ThemeMetricExtension.SetPaddingMetrics(row, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs, ComponentMetricKeys.PaddingXs);
        BorderExtension.SetBackgroundKey(row, "Brush.SurfaceQuaternaryTrans");
        row.PointerEntered += (_, _) => BorderExtension.SetBackgroundKey(row, "Brush.SurfaceHover");
        // The current drop target keeps its hover brush when the pointer leaves it, so the
        // highlight stays during a drag.
        row.PointerExited += (_, _) =>
        {
            if (!ReferenceEquals(_dropTarget, row))
                BorderExtension.SetBackgroundKey(row, "Brush.SurfaceQuaternaryTrans");
        };

        if (selected)
        {
            FxButton handle = CreateIcon(IconKeys.CommonDragHandle, $"移动{field.Label}，使用上下方向键");
            handle.Cursor = new Cursor(StandardCursorType.Hand);
            // The handle is invisible until the row is hovered or the handle has keyboard focus,
            // but it stays focusable and clickable.
            handle.Opacity = 0;
            row.PointerEntered += (_, _) => handle.Opacity = 1;
            row.PointerExited += (_, _) => handle.Opacity = handle.IsKeyboardFocusWithin ? 1 : 0;
            handle.GotFocus += (_, _) => handle.Opacity = 1;
            handle.LostFocus += (_, _) => handle.Opacity = row.IsPointerOver ? 1 : 0;
            row.Cursor = handle.Cursor;
            // This runs on the tunnel route, so the whole row starts a drag before its children
            // see the press. Presses that are not left-button, or that land on the add/remove
            // button or inside it, are let through so that button still clicks.
            row.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (!e.GetCurrentPoint(row).Properties.IsLeftButtonPressed ||
                    e.Source is Visual source && (ReferenceEquals(source, action) || source.GetVisualAncestors().Contains(action)))
                    return;
                e.Handled = true;
                _ = DragAsync(field.Key, e);
            }, RoutingStrategies.Tunnel);
            // Up and Down swap the field with its neighbour. For example, pressing Up on b in
            // [a,b,c] gives index 1 and target 0, which yields [b,a,c].
            handle.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Up && e.Key != Key.Down)
                    return;
                List<string> keys = _draft[_category.Key];
                int index = keys.IndexOf(field.Key), target = index + (e.Key == Key.Up ? -1 : 1);
                if (target >= 0 && target < keys.Count)
                {
                    (keys[index], keys[target]) = (keys[target], keys[index]);
                    RefreshRows(field.Key);
                }
                // The arrow key is marked handled even at either end of the list, where nothing
                // moves, so it does not scroll or move focus elsewhere.
                e.Handled = true;
            };
            Grid.SetColumn(handle, 2);
            grid.Children.Add(handle);
            // Only visible rows accept drops, so dragging reorders within the visible list and
            // cannot move a field into the available list.
            DragDrop.SetAllowDrop(row, true);
            row.AddHandler(DragDrop.DragOverEvent, (_, e) => DragOver(row, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            row.AddHandler(DragDrop.DropEvent, (_, e) => Drop(row, field.Key, e), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The new row is not yet in the visual tree when it is created, so focusing waits
            // until it is attached.
            if (field.Key == focusKey)
                handle.AttachedToVisualTree += (_, _) => handle.Focus();
        }
        else if (field.Key == focusKey)
        {
            action.AttachedToVisualTree += (_, _) => action.Focus();
        }

        return row;
    }

    private static FxButton CreateIcon(string icon, string description)
    {
        FxButton button = new()
        {
            IconKey = icon,
            IconSize = 12,
            Variant = GalvaRiaButtonVariant.Ghost,
            Width = 24,
            Height = 24
        };
        AutomationProperties.SetName(button, description);
        ToolTip.SetTip(button, description);
        return button;
    }

    /// <summary>
    /// Runs one drag of the given key through the platform drag loop. When the drag ends or fails,
    /// the finally block clears the highlight and _dragging, so later drags and saves are allowed
    /// again.
    /// </summary>
    private async Task DragAsync(string key, PointerPressedEventArgs e)
    {
        if (_dragging is not null)
            return;
        _dragging = key;
        try
        {
            DataTransfer transfer = new();
            transfer.Add(DataTransferItem.Create(FieldDragFormat, key));
            await DragDrop.DoDragDropAsync(e, transfer, DragDropEffects.Move);
        }
        catch (Exception exception)
        {
            // Only the exception's type name is logged.
            LogHelper.Quote.LogWarn($"[QuoteHeaderSettingsWindow] 字段拖动失败: {exception.GetType().Name}");
        }
        finally
        {
            SetDropTarget(null);
            _dragging = null;
        }
    }

    /// <summary>
    /// Highlights the hovered row and auto-scrolls the visible list. Within 28 px of its top or
    /// bottom edge, each drag-over event moves it by 12 px. With a 200 px viewport, a pointer at
    /// y=180 scrolls down 12.
    /// </summary>
    private void DragOver(FxBorder row, DragEventArgs e)
    {
        if (_dragging is null)
            return;
        SetDropTarget(row);
        e.DragEffects = DragDropEffects.Move;
        Point point = e.GetPosition(_visibleScroll);
        double viewport = _visibleScroll.Bounds.Height, offset = _visibleScroll.Offset.Y;
        if (point.Y < 28)
            offset -= 12;
        if (point.Y > viewport - 28)
            offset += 12;
        // The offset is clamped between 0 and the scrollable height. Extent minus viewport can be
        // negative for short lists, so it is floored at 0.
        _visibleScroll.Offset = new Vector(0, Math.Clamp(offset, 0, Math.Max(0, _visibleScroll.Extent.Height - _visibleScroll.Viewport.Height)));
        e.Handled = true;
    }

    private void SetDropTarget(FxBorder? row)
    {
        if (ReferenceEquals(_dropTarget, row))
            return;
        if (_dropTarget is not null)
            BorderExtension.SetBackgroundKey(_dropTarget, "Brush.SurfaceQuaternaryTrans");
        _dropTarget = row;
        if (_dropTarget is not null)
            BorderExtension.SetBackgroundKey(_dropTarget, "Brush.SurfaceHover");
    }

    /// <summary>
    /// Moves the dragged key next to the target row, using the vertical half of the row the pointer
    /// is in.
    /// </summary>
    private void Drop(FxBorder row, string target, DragEventArgs e)
    {
        string? source = _dragging;
        if (source is null || source == target)
            return;
        List<string> keys = _draft[_category.Key];
        // The source is removed first, so the target's index is measured in the shortened list.
        if (!keys.Remove(source))
            return;
        int index = keys.IndexOf(target);
        // The upper half inserts before the target and the lower half after it. For example,
        // dropping a on the lower half of c in [a,b,c,d] gives [b,c,d] with c at 1, so a goes in
        // at 2 and the result is [b,c,a,d].
        keys.Insert(index + (e.GetPosition(row).Y >= row.Bounds.Height / 2 ? 1 : 0), source);
        e.DragEffects = DragDropEffects.Move;
        e.Handled = true;
        RefreshRows(source);
    }

    /// <summary>
    /// Persists every editable category, not just the one on screen. Categories that match their
    /// defaults exactly are left out, so an all-default draft sends an empty dictionary.
    /// </summary>
    private async Task SaveAsync()
    {
        if (_saving || _dragging is not null)
            return;
        _saving = true;
        // Disabling the content blocks further edits while the callback is awaited.
        if (WindowContent is not null)
            WindowContent.IsEnabled = false;
        _error.IsVisible = false;
        bool saved = false;
        try
        {
            Dictionary<string, string[]> fields = new(StringComparer.Ordinal);
            foreach (QuoteHeaderFieldCatalog.Category category in QuoteHeaderFieldCatalog.Editable)
            {
                List<string> keys = _draft[category.Key];
                if (!keys.SequenceEqual(category.Default.Select(field => field.Key)))
                    fields.Add(category.Key, keys.ToArray());
            }
            saved = await _save(fields);
        }
        catch (Exception exception)
        {
            LogHelper.Quote.LogWarn($"[QuoteHeaderSettingsWindow] 保存盘口设置失败: {exception.GetType().Name}");
        }
        finally
        {
            _saving = false;
            if (WindowContent is not null)
                WindowContent.IsEnabled = true;
        }
        // This runs after the finally block has cleared _saving, because otherwise OnWindowClosing
        // would cancel this Close.
        if (saved)
            Close();
        else
            _error.IsVisible = true;
    }

    /// <summary>
    /// Resets only the category on screen to its default keys and order; other categories keep
    /// their drafts.
    /// </summary>
    private void OnRestoreClick(object? sender, RoutedEventArgs e)
    {
        _draft[_category.Key] = _category.Default.Select(field => field.Key).ToList();
        RefreshRows();
    }

    private void OnSaveClick(object? sender, RoutedEventArgs e)
    {
        _ = SaveAsync();
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // The |= operator keeps a cancel set by another handler and adds one while a save is in
        // flight.
        e.Cancel |= _saving;
    }

    private void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is ignored during a save, matching the close veto.
        if (e.Key != Key.Escape || _saving)
            return;
        e.Handled = true;
        Close();
    }
}
