/*
 * Keeps a TabControl's style pseudo-classes, theme-driven tab metrics and accessibility text in
 * step with its items and selection. Changes to item count, selected index, overflow threshold,
 * component key or the Items collection all funnel into RefreshState, which updates
 * pseudo-classes, re-applies theme metrics to each TabItem and rewrites automation name and help
 * text. Variant changes first reset the component key, then refresh. The content-host margin lives
 * in a read-only direct property and is pushed onto the template's PART_SelectedContentHost
 * presenter once the template is applied, so a margin set before templating is kept and applied
 * later.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Automation.Peers;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using System.Collections.Specialized;

using MarkupDynamicResource = Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension;

namespace GalvaRia.UI
{
    public class FxTabControl : TabControl
    {
        /// <summary>
        /// These flags are all recomputed together in UpdatePseudoClasses; for example, three items
        /// with index 2 selected set :multiple, :has-selection and :selected-last, and clear the
        /// rest of the count and position flags.
        /// </summary>
        private const string PseudoEmpty = ":empty";
        private const string PseudoSingle = ":single";
        private const string PseudoMultiple = ":multiple";
        private const string PseudoHasSelection = ":has-selection";
        private const string PseudoNoSelection = ":no-selection";
        private const string PseudoSelectedFirst = ":selected-first";
        private const string PseudoSelectedLast = ":selected-last";
        private const string PseudoOverflowing = ":overflowing";
        private const string PseudoVariantDefault = ":variant-default";
        private const string StyleClass = "fx-tabcontrol";
        /// <summary>
        /// Backing field for ContentHostMargin; it changes only through SetContentHostMargin, so
        /// the property change is raised and the presenter is updated.
        /// </summary>
        private Thickness _contentHostMargin;
        /// <summary>
        /// Null until OnApplyTemplate finds the part; ApplyResolvedContentHostMargin does nothing
        /// while it is null.
        /// </summary>
        private ContentPresenter? _selectedContentHost;

        /// <summary>
        /// Built once from the tabs component key and handed to BindThemeTokens, so
        /// ApplyVariantMetrics reruns when any of these nine metric resources changes.
        /// </summary>
        private static readonly string[] ThemeMetricDependencyKeys = GetThemeDependencyKeys("avalonia.navigation.tabs");

        /// <summary>
        /// Number of items above which :overflowing is set; with the default of 4, five items
        /// overflow and four do not, and values below 1 are treated as 1.
        /// </summary>
        public static readonly StyledProperty<int> OverflowThresholdProperty =
            AvaloniaProperty.Register<FxTabControl, int>(nameof(OverflowThreshold), 4);

        public int OverflowThreshold
        {
            get => GetValue(OverflowThresholdProperty);
            set => SetValue(OverflowThresholdProperty, value);
        }

        public static readonly StyledProperty<FxTabControlVariant> VariantProperty =
            AvaloniaProperty.Register<FxTabControl, FxTabControlVariant>(nameof(Variant), FxTabControlVariant.Default);

        public FxTabControlVariant Variant
        {
            get => GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        /// <summary>
        /// Read-only from outside; its value is raised through SetAndRaise in SetContentHostMargin.
        /// </summary>
        public static readonly DirectProperty<FxTabControl, Thickness> ContentHostMarginProperty =
            AvaloniaProperty.RegisterDirect<FxTabControl, Thickness>(
                nameof(ContentHostMargin),
                tabs => tabs.ContentHostMargin);

        public Thickness ContentHostMargin => _contentHostMargin;

        /// <summary>
        /// Most of these handlers rerun RefreshState; Variant goes through RefreshVariant so the
        /// component key is reset first, and a new Padding is copied into the content-host margin.
        /// </summary>
        static FxTabControl()
        {
            OverflowThresholdProperty.Changed.AddClassHandler<FxTabControl>((tabs, _) => tabs.RefreshState());
            SelectedIndexProperty.Changed.AddClassHandler<FxTabControl>((tabs, _) => tabs.RefreshState());
            ItemCountProperty.Changed.AddClassHandler<FxTabControl>((tabs, _) => tabs.RefreshState());
            VariantProperty.Changed.AddClassHandler<FxTabControl>((tabs, _) => tabs.RefreshVariant());
            FxComponentThemeBinder.ComponentKeyProperty.Changed.AddClassHandler<FxTabControl>((tabs, _) => tabs.RefreshState());
            PaddingProperty.Changed.AddClassHandler<FxTabControl>((tabs, e) =>
            {
                if (e.NewValue is Thickness padding)
                {
                    tabs.SetContentHostMargin(padding);
                }
            });
        }

        /// <summary>
        /// The final two calls seed the margin from the current Padding and run a first full
        /// refresh with the component key in place.
        /// </summary>
        public FxTabControl()
        {
            Classes.Set(StyleClass, true);
            Items.CollectionChanged += OnItemsCollectionChanged;
            FxComponentThemeBinder.Bind(this, "avalonia.navigation.tabs");
            this.BindThemeTokens(ApplyVariantMetrics, ThemeMetricDependencyKeys);
            SetContentHostMargin(Padding);
            RefreshVariant();
        }

        /// <summary>
        /// Reuses the stock TabControl styles and template rather than needing its own.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TabControl);

        /// <summary>
        /// The margin may have been set before the template existed, so it is applied as soon as
        /// the presenter part is found.
        /// </summary>
        protected override void OnApplyTemplate(TemplateAppliedEventArgs e)
        {
            base.OnApplyTemplate(e);
            _selectedContentHost = e.NameScope.Find<ContentPresenter>("PART_SelectedContentHost");
            ApplyResolvedContentHostMargin();
            RefreshState();
        }

        /// <summary>
        /// ApplyTemplate ensures the presenter part exists; the extra refresh posted at Loaded
        /// priority picks up items or selection settled after attachment, and is skipped if the
        /// control has been detached by then.
        /// </summary>
        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            this.ApplyTemplate();
            this.BindBrushTransitions();
            RefreshState();
            ApplyResolvedContentHostMargin();
            
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                if (this.IsAttachedToVisualTree())
                {
                    RefreshState();
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        }

        private void UpdateAutomationMetadata()
        {
            AutomationProperties.SetName(this, "选项卡");

            // With no items the help text is cleared; the per-tab pass also returns at once for a
            // count of zero.
            if (ItemCount <= 0)
            {
                AutomationProperties.SetHelpText(this, string.Empty);
                UpdateTabItemAutomationMetadata();
                return;
            }

            // For three items with a selected header of "Home", the help text carries the count 3
            // and "Home"; if the selected text is null or blank, it carries only the count.
            var selectedTabText = ResolveSelectedTabText();
            var helpText = string.IsNullOrWhiteSpace(selectedTabText)
                ? $"共 {ItemCount} 个选项卡"
                : $"共 {ItemCount} 个选项卡，当前 {selectedTabText}";

            AutomationProperties.SetHelpText(this, helpText);
            UpdateTabItemAutomationMetadata();
        }

        private void UpdatePseudoClasses()
        {
            // SelectedIndex -1 (nothing selected) or any index outside the item range counts as no
            // selection.
            var hasSelection = SelectedIndex >= 0 && SelectedIndex < ItemCount;
            var overflowThreshold = Math.Max(1, OverflowThreshold);

            PseudoClasses.Set(PseudoEmpty, ItemCount <= 0);
            PseudoClasses.Set(PseudoSingle, ItemCount == 1);
            PseudoClasses.Set(PseudoMultiple, ItemCount > 1);
            PseudoClasses.Set(PseudoHasSelection, hasSelection);
            PseudoClasses.Set(PseudoNoSelection, !hasSelection);
            PseudoClasses.Set(PseudoSelectedFirst, hasSelection && SelectedIndex == 0);
            PseudoClasses.Set(PseudoSelectedLast, hasSelection && SelectedIndex == ItemCount - 1);
            PseudoClasses.Set(PseudoOverflowing, ItemCount > overflowThreshold);
            PseudoClasses.Set(PseudoVariantDefault, Variant == FxTabControlVariant.Default);
        }

        /// <summary>
        /// Only TabItem entries receive metadata, but other items still take up an index, so
        /// positions match Items order; the selected tab's help text also includes its name.
        /// </summary>
        private void UpdateTabItemAutomationMetadata()
        {
            var itemCount = ItemCount;
            if (itemCount <= 0)
            {
                return;
            }

            for (var i = 0; i < Items.Count; i++)
            {
                if (Items[i] is not TabItem tabItem)
                {
                    continue;
                }

                // The name falls back to the 1-based position only when both header and content
                // are null; an empty header string is kept as is.
                var name = ResolveTabText(tabItem) ?? (i + 1).ToString();
                AutomationProperties.SetName(tabItem, name);
                AutomationProperties.SetHelpText(tabItem, SelectedIndex == i
                    ? $"当前标签，第 {i + 1}/{itemCount} 个：{name}"
                    : $"第 {i + 1}/{itemCount} 个标签");
            }
        }

        private string? ResolveSelectedTabText()
        {
            var selectedItem = SelectedItem;
            if (selectedItem is null)
            {
                return null;
            }

            // A selected item that is not a TabItem is described by its own ToString.
            return selectedItem is TabItem tabItem
                ? ResolveTabText(tabItem)
                : selectedItem.ToString();
        }

        private static string? ResolveTabText(TabItem tabItem)
        {
            // Header wins over Content; null results only when both are null.
            return tabItem.Header?.ToString() ?? tabItem.Content?.ToString();
        }

        /// <summary>
        /// Pseudo-classes are set first, then metrics, then automation text, so each step sees the
        /// same item count and selection.
        /// </summary>
        private void RefreshState()
        {
            UpdatePseudoClasses();
            ApplyVariantMetrics();
            UpdateAutomationMetadata();
        }

        private void OnItemsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RefreshState();
        }

        /// <summary>
        /// The component key is set before the refresh so ApplyVariantMetrics resolves metrics
        /// against it.
        /// </summary>
        private void RefreshVariant()
        {
            FxComponentThemeBinder.SetComponentKey(this, GetVariantFallbackComponentKey(Variant));
            RefreshState();
        }

        /// <summary>
        /// A non-blank explicit component key wins; otherwise the variant fallback is used.
        /// </summary>
        private string ResolveComponentKey()
        {
            var explicitComponentKey = FxComponentThemeBinder.GetComponentKey(this);
            if (!string.IsNullOrWhiteSpace(explicitComponentKey))
            {
                return explicitComponentKey;
            }

            return GetVariantFallbackComponentKey(Variant);
        }

        /// <summary>
        /// Returns the same tabs key for every variant.
        /// </summary>
        private static string GetVariantFallbackComponentKey(FxTabControlVariant variant)
            => "avalonia.navigation.tabs";

        /// <summary>
        /// Each metric is null when its resource is missing, and a missing metric leaves the
        /// matching property untouched.
        /// </summary>
        private void ApplyVariantMetrics()
        {
            var componentKey = ResolveComponentKey();
            var tabHeight = TryEvaluateMetric(componentKey, "Height");
            var tabFontSize = TryEvaluateMetric(componentKey, "FontSize");
            var tabFontWeight = TryEvaluateMetric(componentKey, "FontWeight");
            var tabActiveFontWeight = TryEvaluateMetric(componentKey, "ActiveFontWeight");
            var tabItemPaddingX = TryEvaluateMetric(componentKey, "ItemPadding.X");
            var tabItemPaddingY = TryEvaluateMetric(componentKey, "ItemPadding.Y");
            var tabContentMarginX = TryEvaluateMetric(componentKey, "ContentMargin.X");
            var tabContentMarginY = TryEvaluateMetric(componentKey, "ContentMargin.Y");
            var tabItemRadius = TryEvaluateMetric(componentKey, "Radius.Medium");
            // If only one axis is themed, the other comes from the current Padding. With X=16, no
            // Y and Padding.Top 8, the result is 16 horizontally and 8 vertically. Setting Padding
            // then fires the Padding handler with the same value, which SetContentHostMargin
            // ignores.
            if (tabContentMarginX is not null || tabContentMarginY is not null)
            {
                var left = tabContentMarginX ?? Padding.Left;
                var top = tabContentMarginY ?? Padding.Top;
                SetContentHostMargin(new Thickness(left, top));
                FxComponentThemeBinder.ApplyComponentDefault(this, PaddingProperty, new Thickness(left, top));
            }

            foreach (var item in Items)
            {
                if (item is not TabItem tabItem)
                {
                    continue;
                }

                if (tabHeight is not null)
                {
                    FxComponentThemeBinder.ApplyComponentDefault(tabItem, MinHeightProperty, tabHeight.Value);
                }

                if (tabFontSize is not null)
                {
                    FxComponentThemeBinder.ApplyComponentDefault(tabItem, FontSizeProperty, tabFontSize.Value);
                }

                // Selected tabs use ActiveFontWeight, falling back to FontWeight; unselected tabs
                // use FontWeight only. Selection changes trigger RefreshState, so weights follow
                // the selection.
                var fontWeight = tabItem.IsSelected
                    ? tabActiveFontWeight ?? tabFontWeight
                    : tabFontWeight;
                if (fontWeight is not null)
                {
                    FxComponentThemeBinder.ApplyComponentDefault(tabItem, FontWeightProperty, ToFontWeight(fontWeight.Value));
                }

                // As with the content margin, a missing axis keeps the tab's current padding value
                // for that axis.
                if (tabItemPaddingX is not null || tabItemPaddingY is not null)
                {
                    var paddingX = tabItemPaddingX ?? tabItem.Padding.Left;
                    var paddingY = tabItemPaddingY ?? tabItem.Padding.Top;
                    FxComponentThemeBinder.ApplyComponentDefault(tabItem, PaddingProperty, new Thickness(paddingX, paddingY));
                }

                if (tabItemRadius is not null)
                {
                    FxComponentThemeBinder.ApplyComponentDefault(tabItem, CornerRadiusProperty, new CornerRadius(tabItemRadius.Value));
                }
            }
        }

        /// <summary>
        /// Checks quietly that the key exists as a double and returns null if it does not, so
        /// callers can skip that property; otherwise the value comes from evaluating the metric
        /// expression for the same key.
        /// </summary>
        private static double? TryEvaluateMetric(string componentKey, string propertyName)
        {
            var key = FxComponentThemeTokens.MetricKey(componentKey, propertyName);
            return ResourceMap.TryFindResourceQuiet<double>(key, out _)
                ? ThemeMetricExtension.EvaluateMetricExpression(key)
                : null;
        }

        private static string[] GetThemeDependencyKeys(string componentKey)
        {
            return
            [
                FxComponentThemeTokens.MetricKey(componentKey, "FontSize"),
                FxComponentThemeTokens.MetricKey(componentKey, "FontWeight"),
                FxComponentThemeTokens.MetricKey(componentKey, "ActiveFontWeight"),
                FxComponentThemeTokens.MetricKey(componentKey, "Height"),
                FxComponentThemeTokens.MetricKey(componentKey, "ItemPadding.X"),
                FxComponentThemeTokens.MetricKey(componentKey, "ItemPadding.Y"),
                FxComponentThemeTokens.MetricKey(componentKey, "ContentMargin.X"),
                FxComponentThemeTokens.MetricKey(componentKey, "ContentMargin.Y"),
                FxComponentThemeTokens.MetricKey(componentKey, "Radius.Medium")
            ];
        }

        /// <summary>
        /// Rounds and clamps to 1..1000; for example, 650.4 becomes 650, 0 becomes 1 and 1200
        /// becomes 1000.
        /// </summary>
        private static FontWeight ToFontWeight(double value)
        {
            return (FontWeight)Math.Clamp((int)Math.Round(value), 1, 1000);
        }

        /// <summary>
        /// The equality guard avoids redundant invalidation and stops the Padding handler from
        /// looping back here with an unchanged value.
        /// </summary>
        private void SetContentHostMargin(Thickness value)
        {
            if (_contentHostMargin == value)
            {
                return;
            }

            SetAndRaise(ContentHostMarginProperty, ref _contentHostMargin, value);
            ApplyResolvedContentHostMargin();
            InvalidateMeasure();
        }

        /// <summary>
        /// Nothing is done before the template is applied or when the presenter already has this
        /// margin; otherwise the margin is set and layout is invalidated.
        /// </summary>
        private void ApplyResolvedContentHostMargin()
        {
            if (_selectedContentHost is null)
            {
                return;
            }

            if (_selectedContentHost.Margin == _contentHostMargin)
            {
                return;
            }

            _selectedContentHost.Margin = _contentHostMargin;
            _selectedContentHost.InvalidateMeasure();
            _selectedContentHost.InvalidateArrange();
        }
    }
}
