/*
 * Lets markup attach theme key strings to layout elements instead of writing ThemeDynamic markup
 * extensions. The static constructor subscribes class handlers to each attached property's Changed
 * event. When a key is set, the handler for the element's type checks or parses the string and
 * passes the resulting keys to ThemeMetricExtension, which does the actual binding. Padding and
 * margin take one key or four comma-separated keys, and a shadow takes exactly three. Values that
 * fail these checks are ignored, and so is clearing a property; neither case calls into the
 * extension, so this class never undoes a metric the extension applied earlier.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace GalvaRia.UI
{
    /// <summary>
    /// 主题数值自动响应附加属性
    /// 通过附加属性简化动态数值指令，不再需要显式使用 ThemeDynamic 标记扩展
    /// 用法示例：
    /// <Border ThemeMetricAttached.CornerRadiusKey="corner-radius-large" ... />
    /// <StackPanel ThemeMetricAttached.PaddingKeys="spacing-medium" ... />
    /// </summary>
    public static class ThemeMetricAttached
    {
        #region 附加属性定义

        /// <summary>
        /// 圆角值主题键（用于Border等）
        /// </summary>
        public static readonly AttachedProperty<string> CornerRadiusKeyProperty =
            AvaloniaProperty.RegisterAttached<Border, string>("CornerRadiusKey", typeof(ThemeMetricAttached));

        /// <summary>
        /// 边框宽度主题键
        /// </summary>
        public static readonly AttachedProperty<string> BorderThicknessKeyProperty =
            AvaloniaProperty.RegisterAttached<Border, string>("BorderThicknessKey", typeof(ThemeMetricAttached));

        /// <summary>
        /// 内边距主题键（格式："all" 或 "left,top,right,bottom"）
        /// </summary>
        public static readonly AttachedProperty<string> PaddingKeysProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, string>("PaddingKeys", typeof(ThemeMetricAttached));

        /// <summary>
        /// 外边距主题键（格式："all" 或 "left,top,right,bottom"）
        /// </summary>
        public static readonly AttachedProperty<string> MarginKeysProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, string>("MarginKeys", typeof(ThemeMetricAttached));

        /// <summary>
        /// 间距主题键（用于StackPanel）
        /// </summary>
        public static readonly AttachedProperty<string> SpacingKeyProperty =
            AvaloniaProperty.RegisterAttached<AvaloniaObject, string>("SpacingKey", typeof(ThemeMetricAttached));

        /// <summary>
        /// 行间距主题键（用于Grid）
        /// </summary>
        public static readonly AttachedProperty<string> RowSpacingKeyProperty =
            AvaloniaProperty.RegisterAttached<Grid, string>("RowSpacingKey", typeof(ThemeMetricAttached));

        /// <summary>
        /// 列间距主题键（用于Grid）
        /// </summary>
        public static readonly AttachedProperty<string> ColumnSpacingKeyProperty =
            AvaloniaProperty.RegisterAttached<Grid, string>("ColumnSpacingKey", typeof(ThemeMetricAttached));

        /// <summary>
        /// 阴影主题键（格式："colorKey,offsetYKey,blurKey"）
        /// </summary>
        public static readonly AttachedProperty<string> ShadowKeysProperty =
            AvaloniaProperty.RegisterAttached<Border, string>("ShadowKeys", typeof(ThemeMetricAttached));

        #endregion

        #region 静态构造函数（注册属性变化处理）

        /// <summary>
        /// Handlers must be subscribed before any key is set. The static constructor runs before
        /// the first use of any static member, such as a property field touched by the XAML loader,
        /// so every property is wired up before it can change.
        /// </summary>
        static ThemeMetricAttached()
        {
            // 圆角值
            CornerRadiusKeyProperty.Changed.AddClassHandler<Border>(OnCornerRadiusKeyChanged);

            // 边框宽度
            BorderThicknessKeyProperty.Changed.AddClassHandler<Border>(OnBorderThicknessKeyChanged);
            // Border is not a TemplatedControl, so only one of these two handlers reacts to a
            // given element. Any other element type gets the value stored but gets no thickness
            // applied.
            BorderThicknessKeyProperty.Changed.AddClassHandler<TemplatedControl>(OnBorderThicknessKeyChangedForTemplatedControl);

            // 内边距
            PaddingKeysProperty.Changed.AddClassHandler<Border>(OnPaddingKeysChangedForBorder);
            // Border, TemplatedControl and TextBlock sit on separate branches of the control
            // hierarchy, so at most one padding handler runs per change.
            PaddingKeysProperty.Changed.AddClassHandler<TemplatedControl>(OnPaddingKeysChangedForTemplatedControl);
            // TextBlock gets its own handler because it is neither a Border nor a TemplatedControl
            // but still has padding.
            PaddingKeysProperty.Changed.AddClassHandler<TextBlock>(OnPaddingKeysChangedForTextBlock);

            // 外边距
            MarginKeysProperty.Changed.AddClassHandler<Layoutable>(OnMarginKeysChanged);

            // 间距
            SpacingKeyProperty.Changed.AddClassHandler<StackPanel>(OnSpacingKeyChanged);
            // Row and column spacing are independent properties, so a Grid can set either, both,
            // or neither.
            RowSpacingKeyProperty.Changed.AddClassHandler<Grid>(OnRowSpacingKeyChanged);
            ColumnSpacingKeyProperty.Changed.AddClassHandler<Grid>(OnColumnSpacingKeyChanged);

            // 阴影
            ShadowKeysProperty.Changed.AddClassHandler<Border>(OnShadowKeysChanged);
        }

        #endregion

        #region 附加属性访问器

        /// <summary>
        /// The corner-radius and shadow accessors take a Border, matching the only element type
        /// their handlers react to.
        /// </summary>
        public static string GetCornerRadiusKey(Border border) => border.GetValue(CornerRadiusKeyProperty);
        public static void SetCornerRadiusKey(Border border, string value) => border.SetValue(CornerRadiusKeyProperty, value);

        public static string GetBorderThicknessKey(AvaloniaObject element) => element.GetValue(BorderThicknessKeyProperty);
        public static void SetBorderThicknessKey(AvaloniaObject element, string value) => element.SetValue(BorderThicknessKeyProperty, value);

        public static string GetPaddingKeys(AvaloniaObject element) => element.GetValue(PaddingKeysProperty);
        public static void SetPaddingKeys(AvaloniaObject element, string value) => element.SetValue(PaddingKeysProperty, value);

        public static string GetMarginKeys(AvaloniaObject element) => element.GetValue(MarginKeysProperty);
        public static void SetMarginKeys(AvaloniaObject element, string value) => element.SetValue(MarginKeysProperty, value);

        /// <summary>
        /// The accessor accepts any AvaloniaObject, but only a StackPanel reacts. Setting it on a
        /// Grid stores the key and nothing else happens.
        /// </summary>
        public static string GetSpacingKey(AvaloniaObject element) => element.GetValue(SpacingKeyProperty);
        public static void SetSpacingKey(AvaloniaObject element, string value) => element.SetValue(SpacingKeyProperty, value);

        public static string GetRowSpacingKey(Grid grid) => grid.GetValue(RowSpacingKeyProperty);
        public static void SetRowSpacingKey(Grid grid, string value) => grid.SetValue(RowSpacingKeyProperty, value);

        public static string GetColumnSpacingKey(Grid grid) => grid.GetValue(ColumnSpacingKeyProperty);
        public static void SetColumnSpacingKey(Grid grid, string value) => grid.SetValue(ColumnSpacingKeyProperty, value);

        public static string GetShadowKeys(Border border) => border.GetValue(ShadowKeysProperty);
        public static void SetShadowKeys(Border border, string value) => border.SetValue(ShadowKeysProperty, value);

        #endregion

        #region 属性变化处理器

        private static void OnCornerRadiusKeyChanged(Border border, AvaloniaPropertyChangedEventArgs e)
        {
            // Null, empty and whitespace-only keys are skipped, so clearing the property leaves
            // the current corner radius as it is.
            if (e.NewValue is string key && !string.IsNullOrWhiteSpace(key))
            {
                ThemeMetricExtension.SetCornerRadiusMetric(border, key);
            }
        }

        private static void OnBorderThicknessKeyChanged(Border border, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string key && !string.IsNullOrWhiteSpace(key))
            {
                ThemeMetricExtension.SetBorderThicknessMetric(border, key);
            }
        }

        /// <summary>
        /// Lets controls built from templates, such as buttons, take a thickness key as well as
        /// plain Borders do.
        /// </summary>
        private static void OnBorderThicknessKeyChangedForTemplatedControl(TemplatedControl control, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string key && !string.IsNullOrWhiteSpace(key))
            {
                ThemeMetricExtension.SetBorderThicknessMetric(control, key);
            }
        }

        private static void OnPaddingKeysChangedForBorder(Border border, AvaloniaPropertyChangedEventArgs e)
        {
            // Bad formats are dropped without an error. For example, "a,b" splits into two parts,
            // the parse fails, and the padding is not changed.
            if (e.NewValue is string keys && TryParsePaddingKeys(keys, out var l, out var t, out var r, out var b))
            {
                ThemeMetricExtension.SetPaddingMetrics(border, l, t, r, b);
            }
        }

        private static void OnPaddingKeysChangedForTemplatedControl(TemplatedControl control, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string keys && TryParsePaddingKeys(keys, out var l, out var t, out var r, out var b))
            {
                ThemeMetricExtension.SetPaddingMetrics(control, l, t, r, b);
            }
        }

        private static void OnPaddingKeysChangedForTextBlock(TextBlock textBlock, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string keys && TryParsePaddingKeys(keys, out var l, out var t, out var r, out var b))
            {
                ThemeMetricExtension.SetPaddingMetrics(textBlock, l, t, r, b);
            }
        }

        /// <summary>
        /// Margin strings use the padding parser, so they follow the same one-key or four-key
        /// format.
        /// </summary>
        private static void OnMarginKeysChanged(Layoutable element, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string keys && TryParsePaddingKeys(keys, out var l, out var t, out var r, out var b))
            {
                ThemeMetricExtension.SetMarginMetrics(element, l, t, r, b);
            }
        }

        private static void OnSpacingKeyChanged(StackPanel panel, AvaloniaPropertyChangedEventArgs e)
        {
            // Unlike the corner and thickness handlers, these do no blank-string check. Any
            // non-null string, even an empty one, goes to the extension, which decides what to do
            // with it.
            if (e.NewValue is string key)
            {
                ThemeMetricExtension.SetSpacingMetric(panel, key);
            }
        }

        private static void OnRowSpacingKeyChanged(Grid grid, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string key)
            {
                ThemeMetricExtension.SetRowSpacingMetric(grid, key);
            }
        }

        private static void OnColumnSpacingKeyChanged(Grid grid, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is string key)
            {
                ThemeMetricExtension.SetColumnSpacingMetric(grid, key);
            }
        }

        private static void OnShadowKeysChanged(Border border, AvaloniaPropertyChangedEventArgs e)
        {
            // Needs exactly three keys, in the order color, vertical offset, blur.
            if (e.NewValue is string keys && TryParseShadowKeys(keys, out var colorKey, out var offsetYKey, out var blurKey))
            {
                // The two trailing arguments are always zero, because the three-part string has no
                // field for them.
                ThemeMetricExtension.SetShadowMetrics(border, colorKey, offsetYKey, blurKey, 0d, 0d);
            }
        }

        #endregion

        #region 辅助解析方法

        /// <summary>
        /// Returns the four side keys in Thickness order: left, top, right, bottom. It succeeds
        /// only for one or four non-empty parts.
        /// </summary>
        private static bool TryParsePaddingKeys(string text, out string left, out string top, out string right, out string bottom)
        {
            // The out values need defaults on every path, so they start empty before any return,
            // including the false ones.
            left = top = right = bottom = string.Empty;
            // Pieces are trimmed and then dropped if empty. For example, " a , ,b,c,d " becomes
            // [a, b, c, d], and ", ," becomes no parts and fails.
            var parts = text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            if (parts.Length == 1)
            {
                // A single key applies to all sides. For example, "spacing-medium" sets left, top,
                // right and bottom to "spacing-medium".
                left = top = right = bottom = parts[0];
                return true;
            }
            // Two or three parts do not match the one-value or four-value forms, so they fall
            // through to false.
            if (parts.Length == 4)
            {
                // For example, "s1,s2,s3,s4" gives left s1, top s2, right s3 and bottom s4.
                left = parts[0];
                top = parts[1];
                right = parts[2];
                bottom = parts[3];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Uses the same split rules as the padding parser, but accepts only exactly three parts.
        /// </summary>
        private static bool TryParseShadowKeys(string text, out string colorKey, out string offsetYKey, out string blurKey)
        {
            colorKey = offsetYKey = blurKey = string.Empty;
            var parts = text.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
            // Empty pieces are removed before this count. For example, "c,,o,b" still counts as
            // three parts and parses to color c, offset o, blur b.
            if (parts.Length != 3) return false;
            colorKey = parts[0];
            offsetYKey = parts[1];
            blurKey = parts[2];
            return true;
        }

        #endregion
    }
}
