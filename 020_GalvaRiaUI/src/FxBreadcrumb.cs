/*
 * Renders a horizontal breadcrumb trail from an observable item list. It inserts separator icons
 * between entries and shows the current entry as plain text. Every other entry is a clickable
 * button. Any change to the items, the current index, the separator icon or the theme metrics
 * rebuilds all children from scratch. Clicking a button runs the item's command, moves the current
 * index there and raises ItemInvoked.
 */
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using GalvaRia.UI;

namespace GalvaRia.UI;

public class FxBreadcrumb : StackPanel
{
    private const string ComponentId = "avalonia.navigation.breadcrumb";

    /// <summary>
    /// Metric tokens whose changes should trigger a rebuild, so the gap and separator size follow
    /// theme switches.
    /// </summary>
    private static readonly string[] ThemeMetricDependencyKeys =
    [
        FxComponentThemeTokens.MetricKey(ComponentId, "IconSize"),
        FxComponentThemeTokens.MetricKey(ComponentId, "Gap")
    ];

    /// <summary>
    /// The default of -1 means "no explicit choice", which ResolveCurrentIndex turns into the last
    /// item.
    /// </summary>
    public static readonly StyledProperty<int> CurrentIndexProperty =
        AvaloniaProperty.Register<FxBreadcrumb, int>(nameof(CurrentIndex), -1);

    public static readonly StyledProperty<string> SeparatorIconKeyProperty =
        AvaloniaProperty.Register<FxBreadcrumb, string>(nameof(SeparatorIconKey), FigmaIconKeys.CommonArrowRight24);

    /// <summary>
    /// Guards against subscribing to theme token changes more than once if the control is attached,
    /// detached and attached again.
    /// </summary>
    private bool _themeMetricBindingRegistered;

    public event EventHandler<FxBreadcrumbItem>? ItemInvoked;

    static FxBreadcrumb()
    {
        CurrentIndexProperty.Changed.AddClassHandler<FxBreadcrumb>((breadcrumb, _) => breadcrumb.RefreshItems());
        SeparatorIconKeyProperty.Changed.AddClassHandler<FxBreadcrumb>((breadcrumb, _) => breadcrumb.RefreshItems());
    }

    public int CurrentIndex
    {
        get => GetValue(CurrentIndexProperty);
        set => SetValue(CurrentIndexProperty, value);
    }

    public string SeparatorIconKey
    {
        get => GetValue(SeparatorIconKeyProperty);
        set => SetValue(SeparatorIconKeyProperty, value);
    }

    public AvaloniaList<FxBreadcrumbItem> Items { get; } = [];

    public FxBreadcrumb()
    {
        Classes.Set("galvaria-breadcrumb", true);
        FxComponentThemeBinder.Bind(this, ComponentId);
        Orientation = Orientation.Horizontal;
        Spacing = 8;
        VerticalAlignment = VerticalAlignment.Center;
        Items.CollectionChanged += OnItemsChanged;
        UpdateContainerMetadata();
    }

    protected override void OnAttachedToVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnAttachedToVisualTree(e);
        if (!_themeMetricBindingRegistered)
        {
            _themeMetricBindingRegistered = true;
            ThemeMetricExtension.BindThemeTokens(this, RefreshItems, ThemeMetricDependencyKeys);
        }

        RefreshItems();
    }

    protected override void OnDetachedFromVisualTree(Avalonia.VisualTreeAttachmentEventArgs e)
    {
        base.OnDetachedFromVisualTree(e);
    }

    private void UpdateContainerMetadata()
    {
        AutomationProperties.SetName(this, "面包屑导航");
    }

    private void OnItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshItems();
    }

    /// <summary>
    /// Discards and recreates every child, so controls returned earlier are not reused. The spacing
    /// is also re-read from the theme here so the gap stays current.
    /// </summary>
    private void RefreshItems()
    {
        Children.Clear();
        Spacing = ResolveMetric("Gap", 8);
        var currentIndex = ResolveCurrentIndex();

        for (var index = 0; index < Items.Count; index++)
        {
            var item = Items[index];
            Children.Add(CreateItemControl(item, index == currentIndex, index));

            // A separator goes only between items, never after the last one. For three items, five
            // children are produced.
            if (index < Items.Count - 1)
                Children.Add(CreateSeparatorControl());
        }
    }

    /// <summary>
    /// Clamps to a usable index. With 3 items, CurrentIndex 1 gives 1, while -1 or 5 give 2. An
    /// empty list gives -1, so nothing is marked current.
    /// </summary>
    private int ResolveCurrentIndex()
    {
        if (Items.Count == 0)
            return -1;

        if (CurrentIndex >= 0 && CurrentIndex < Items.Count)
            return CurrentIndex;

        return Items.Count - 1;
    }

    /// <summary>
    /// The current entry is a non-interactive panel in the secondary text colour. All other entries
    /// become small secondary buttons.
    /// </summary>
    private Control CreateItemControl(FxBreadcrumbItem item, bool isCurrent, int index)
    {
        if (isCurrent)
        {
            var currentPanel = CreateItemPanel(item, "Brush.TextSecondary");
            currentPanel.Classes.Add("galvaria-breadcrumb-current");
            AutomationProperties.SetName(currentPanel, item.Text ?? string.Empty);
            AutomationProperties.SetHelpText(currentPanel, "当前位置");
            return currentPanel;
        }

        var button = new FxButton
        {
            Variant = GalvaRiaButtonVariant.Secondary,
            Size = GalvaRiaControlSize.Small,
            Content = item.Text,
            LeadingIconKey = item.IconKey,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        button.Classes.Add("galvaria-breadcrumb-item");
        // The help text reports the position as 1-based over the total, e.g. the first of three
        // items reads "第 1/3 个面包屑".
        AutomationProperties.SetHelpText(button, $"第 {index + 1}/{Items.Count} 个面包屑");
        button.Click += (_, _) =>
        {
            // With no CommandParameter, the item itself is passed to the command.
            var parameter = item.CommandParameter ?? item;
            // A null Command counts as executable but Execute is then skipped. The index still
            // moves even when CanExecute returns false.
            if (item.Command?.CanExecute(parameter) ?? true)
                item.Command?.Execute(parameter);

            // SetCurrentValue updates the value without replacing a binding on CurrentIndex. The
            // change handler then rebuilds the children, turning the clicked button into the
            // current-item panel.
            SetCurrentValue(CurrentIndexProperty, index);
            ItemInvoked?.Invoke(this, item);
        };

        return button;
    }

    private Control CreateSeparatorControl()
    {
        // The separator size comes from the theme's IconSize metric, falling back to 12.
        var size = ResolveMetric("IconSize", 12);
        var separator = new GalvaRiaIcon
        {
            Classes = { "galvaria-breadcrumb-separator" },
            IconKey = SeparatorIconKey,
            FillColorKey = "Brush.IconActive",
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        };

        return separator;
    }

    private static StackPanel CreateItemPanel(FxBreadcrumbItem item, string fillColorKey)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center
        };

        // The icon is added only for a non-blank IconKey, so text-only items have no leading gap.
        if (!string.IsNullOrWhiteSpace(item.IconKey))
        {
            panel.Children.Add(new GalvaRiaIcon
            {
                IconKey = item.IconKey,
                FillColorKey = fillColorKey,
                Width = 14,
                Height = 14,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        panel.Children.Add(new TextBlock
        {
            Text = item.Text,
            VerticalAlignment = VerticalAlignment.Center
        });

        return panel;
    }

    /// <summary>
    /// Looks up the component-scoped metric token. Any result of zero or below is treated as
    /// unresolved, e.g. a missing Gap yields 8.
    /// </summary>
    private static double ResolveMetric(string propertyName, double fallback)
    {
        var key = FxComponentThemeTokens.MetricKey(ComponentId, propertyName);
        var resolved = ThemeMetricExtension.EvaluateMetricExpression(key);
        return resolved > 0 ? resolved : fallback;
    }
}

/// <summary>
/// Data for one breadcrumb entry. Text and IconKey default to empty strings, and Command and
/// CommandParameter are optional.
/// </summary>
public sealed class FxBreadcrumbItem
{
    public string Text { get; set; } = string.Empty;

    public string IconKey { get; set; } = string.Empty;
    public System.Windows.Input.ICommand? Command { get; set; }
    public object? CommandParameter { get; set; }
}
