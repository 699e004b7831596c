using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using GalvaRia.UI;
using System;
using System.Collections.ObjectModel;


namespace GalvaRia.Widgets.SecurityPaintGrid.ListManagementView;


/// <summary>
/// Modal body for GalvaRia.Widgets resource list management.
/// </summary>
public partial class ListManagementView : UserControl
{
    /// <summary>
    /// Available-resource source.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<ListItemNode>?> AvailableItemsSourceProperty =
        AvaloniaProperty.Register<ListManagementView, ObservableCollection<ListItemNode>?>(
            nameof(AvailableItemsSource));

    /// <summary>
    /// Displayed-resource source.
    /// </summary>
    public static readonly StyledProperty<ObservableCollection<ListItemNode>?> DisplayedItemsSourceProperty =
        AvaloniaProperty.Register<ListManagementView, ObservableCollection<ListItemNode>?>(
            nameof(DisplayedItemsSource));

    /// <summary>
    /// Gets or sets the available-resource source.
    /// </summary>
    public ObservableCollection<ListItemNode>? AvailableItemsSource
    {
        get => GetValue(AvailableItemsSourceProperty);
        set => SetValue(AvailableItemsSourceProperty, value);
    }

    /// <summary>
    /// Gets or sets the displayed-resource source.
    /// </summary>
    public ObservableCollection<ListItemNode>? DisplayedItemsSource
    {
        get => GetValue(DisplayedItemsSourceProperty);
        set => SetValue(DisplayedItemsSourceProperty, value);
    }

    /// <summary>
    /// Gets the current view model.
    /// </summary>
    public ListManagementViewModel ViewModel { get; } = new();

    /// <summary>
    /// Raised when a confirmed modification snapshot should be returned.
    /// </summary>
    public event EventHandler<ListManagementSnapshotEventArgs>? SaveRequested;

    /// <summary>
    /// Raised when the confirmed snapshot should be returned without modification.
    /// </summary>
    public event EventHandler<ListManagementSnapshotEventArgs>? CancelRequested;

    /// <summary>
    /// Initializes a new instance of the <see cref="ListManagementView"/> class.
    /// </summary>
    public ListManagementView()
    {
        // Enabled before InitializeComponent so the theme metric keys set in XAML are handled as
        // the controls are built.
        ThemeMetricAutoBinder.EnableFor(this);
        InitializeComponent();
        // Set after InitializeComponent; the compiled bindings in XAML expect a
        // ListManagementViewModel as the data context.
        DataContext = ViewModel;

        // The named indicators and overlays only exist once InitializeComponent has run, so these
        // calls must stay after it.
        DragDropBehavior.SetInsertIndicator(AvailableItemsListBox, AvailableInsertIndicator);
        DragDropBehavior.SetInsertIndicator(DisplayedItemsListBox, DisplayedInsertIndicator);
        DragDropBehavior.SetDragOverlay(AvailableItemsListBox, AvailableDragOverlay);
        DragDropBehavior.SetDragOverlay(DisplayedItemsListBox, DisplayedDragOverlay);
        // Re-raises the view model's requests as view events so callers never subscribe to the
        // view model directly.
        ViewModel.SaveRequested += OnViewModelSaveRequested;
        ViewModel.CancelRequested += OnViewModelCancelRequested;
    }

    /// <summary>
    /// Both sources are passed together on every call, so a change to either one rebinds the pair;
    /// a source that is still unset arrives as null.
    /// </summary>
    private void BindSources()
    {
        ViewModel.BindSources(
            AvailableItemsSource,
            DisplayedItemsSource,
            true);
    }

    /// <inheritdoc/>
    protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
    {
        base.OnPropertyChanged(change);

        // Fires once per source as each is assigned, so setting both binds twice and the first
        // pass sees the other source still null.
        if (change.Property == AvailableItemsSourceProperty ||
            change.Property == DisplayedItemsSourceProperty)
        {
            BindSources();
        }
    }

    /// <summary>
    /// Creates the current management snapshot.
    /// </summary>
    public ListManagementSnapshot GetSnapshot() => ViewModel.CreateSnapshot();

    /// <summary>
    /// Wraps the snapshot with this view as sender; the event is skipped when nobody has
    /// subscribed.
    /// </summary>
    private void OnViewModelSaveRequested(
        object? sender,
        ListManagementSnapshot snapshot) =>
        SaveRequested?.Invoke(this, new ListManagementSnapshotEventArgs(snapshot));

    private void OnViewModelCancelRequested(
        object? sender,
        ListManagementSnapshot snapshot) =>
        CancelRequested?.Invoke(this, new ListManagementSnapshotEventArgs(snapshot));
}
