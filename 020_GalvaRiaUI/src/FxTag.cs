/*
 * Turns a RadioButton into a selectable tag whose height, font size, line height, padding and
 * corner radius come from theme metrics chosen by Variant. Each variant maps to one of four
 * component keys and one matching style class. ApplyVariantVisuals reads that key's metrics and
 * applies them as component defaults. It reruns when the variant or component key changes, or when
 * any of the metric resources listed in VisualDependencyKeys changes. Automation help text follows
 * IsChecked.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Automation.Peers;
using Avalonia.Controls;
using Avalonia.Controls.Automation.Peers;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using MarkupDynamicResource = Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension;

namespace GalvaRia.UI
{
    public class FxTag : RadioButton
    {
        /// <summary>
        /// Four component keys times six metric names gives 24 keys, covering every variant, so
        /// switching variants needs no rebinding.
        /// </summary>
        private static readonly string[] VisualDependencyKeys = CreateVisualDependencyKeys();

        private const string TitleClass = "fx-tag-title";
        private const string Label16Class = "fx-tag-label-16";
        private const string Label14Class = "fx-tag-label-14";
        private const string Label12Class = "fx-tag-label-12";

        public static readonly StyledProperty<FxTagVariant> VariantProperty =
            AvaloniaProperty.Register<FxTag, FxTagVariant>(
                nameof(Variant),
                FxTagVariant.Title);

        /// <summary>
        /// Shares TextBlock's line-height property and registers FxTag as an owner of it.
        /// </summary>
        public static readonly StyledProperty<double> LineHeightProperty =
            TextBlock.LineHeightProperty.AddOwner<FxTag>();

        public TagType TagType { get; set; }

        public FxTagVariant Variant
        {
            get => GetValue(VariantProperty);
            set => SetValue(VariantProperty, value);
        }

        public double LineHeight
        {
            get => GetValue(LineHeightProperty);
            set => SetValue(LineHeightProperty, value);
        }
        /// <summary>
        /// When ContentKey is set to a new value, the current content is cleared and rebound to the
        /// dynamic resource with that key, so the content follows that resource; setting the same
        /// value again does nothing.
        /// </summary>
        private string _contentKey = string.Empty;
        public string ContentKey
        {
            get => _contentKey;
            set
            {
                if (_contentKey != value)
                {
                    _contentKey = value;
                    ClearValue(ContentProperty);
                    Bind(ContentProperty, new MarkupDynamicResource(value));
                }
            }
        }

        /// <summary>
        /// The tag is taken out of keyboard tab order, and ApplyVariant sets the initial key,
        /// classes and visuals.
        /// </summary>
        public FxTag()
        {
            FxComponentThemeBinder.Bind(this, "avalonia.selection.tag");
            this.BindThemeTokens(ApplyVariantVisuals, VisualDependencyKeys);
            IsTabStop = false;
            ApplyVariant();
        }

        static FxTag()
        {
            VariantProperty.Changed.AddClassHandler<FxTag>((tag, _) => tag.ApplyVariant());
            // Help text is rewritten whenever IsChecked changes, as well as on attachment.
            IsCheckedProperty.Changed.AddClassHandler<FxTag>((tag, _) => tag.UpdateAutomationState());
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            this.BindBrushTransitions();
            UpdateAutomationState();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
        }

        /// <summary>
        /// Exposes the tag to automation as a radio button.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new RadioButtonAutomationPeer(this);
        }

        private void UpdateAutomationState()
        {
            // Only true counts as selected; false and null both produce the unselected text.
            AutomationProperties.SetHelpText(this, IsChecked == true ? "当前已选中" : "当前未选中");
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);

            // Reapplies visuals when the component key changes; ApplyVariantVisuals reads the key
            // derived from Variant, not the attached key value.
            if (change.Property == FxComponentThemeBinder.ComponentKeyProperty)
            {
                ApplyVariantVisuals();
            }
        }

        /// <summary>
        /// The component key is set before the classes and visuals, so every style class and metric
        /// reflects the same variant.
        /// </summary>
        private void ApplyVariant()
        {
            var componentKey = GetComponentKey(Variant);
            FxComponentThemeBinder.SetComponentKey(this, componentKey);

            Classes.Set(TitleClass, Variant == FxTagVariant.Title);
            Classes.Set(Label16Class, Variant == FxTagVariant.Label16);
            Classes.Set(Label14Class, Variant == FxTagVariant.Label14);
            Classes.Set(Label12Class, Variant == FxTagVariant.Label12);
            ApplyVariantVisuals();
        }

        /// <summary>
        /// A height above 0 pins Height, MinHeight and MaxHeight to it (for example, 24 gives 24
        /// for all three). Otherwise height returns to automatic sizing with NaN, 0 and infinity.
        /// Font size and line height apply only above 0. Padding applies only when both axes are 0
        /// or more, and radius when it is 0 or more.
        /// </summary>
        private void ApplyVariantVisuals()
        {
            var componentKey = GetComponentKey(Variant);
            var height = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Height"));
            var fontSize = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "FontSize"));
            var lineHeight = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "LineHeight"));
            var paddingX = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Padding.X"));
            var paddingY = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Padding.Y"));
            var radius = ThemeMetricExtension.EvaluateMetricExpression(FxComponentThemeTokens.MetricKey(componentKey, "Radius.Medium"));

            if (height > 0)
            {
                FxComponentThemeBinder.ApplyComponentDefault(this, HeightProperty, height);
                FxComponentThemeBinder.ApplyComponentDefault(this, MinHeightProperty, height);
                FxComponentThemeBinder.ApplyComponentDefault(this, MaxHeightProperty, height);
            }
            else
            {
                FxComponentThemeBinder.ApplyComponentDefault(this, HeightProperty, double.NaN);
                FxComponentThemeBinder.ApplyComponentDefault(this, MinHeightProperty, 0.0);
                FxComponentThemeBinder.ApplyComponentDefault(this, MaxHeightProperty, double.PositiveInfinity);
            }

            if (fontSize > 0)
            {
                FxComponentThemeBinder.ApplyComponentDefault(this, FontSizeProperty, fontSize);
            }

            if (paddingX >= 0 && paddingY >= 0)
            {
                FxComponentThemeBinder.ApplyComponentDefault(this, PaddingProperty, new Thickness(paddingX, paddingY));
            }

            if (lineHeight > 0)
            {
                FxComponentThemeBinder.ApplyComponentDefault(this, LineHeightProperty, lineHeight);
            }

            if (radius >= 0)
            {
                FxComponentThemeBinder.ApplyComponentDefault(this, CornerRadiusProperty, new CornerRadius(radius));
            }
        }

        /// <summary>
        /// Title, and any value not listed, maps to the base tag key.
        /// </summary>
        private static string GetComponentKey(FxTagVariant variant)
        {
            return variant switch
            {
                FxTagVariant.Label16 => "avalonia.selection.tag.label16",
                FxTagVariant.Label14 => "avalonia.selection.tag.label14",
                FxTagVariant.Label12 => "avalonia.selection.tag.label12",
                _ => "avalonia.selection.tag"
            };
        }

        private static string[] CreateVisualDependencyKeys()
        {
            var componentKeys = new[]
            {
                "avalonia.selection.tag",
                "avalonia.selection.tag.label16",
                "avalonia.selection.tag.label14",
                "avalonia.selection.tag.label12"
            };
            var metricPropertyNames = new[]
            {
                "Height",
                "FontSize",
                "LineHeight",
                "Padding.X",
                "Padding.Y",
                "Radius.Medium"
            };
            var keys = new List<string>();
            foreach (var componentKey in componentKeys)
            {
                foreach (var propertyName in metricPropertyNames)
                {
                    keys.Add(FxComponentThemeTokens.MetricKey(componentKey, propertyName));
                }
            }

            return keys.ToArray();
        }
    }
}
