/*
 * Notification control whose look is driven by pseudo-classes. Kind maps to exactly one of :info,
 * :success, :warning or :error, and a non-blank IconKey adds :has-icon. Changing Kind, Text or
 * IconKey re-runs UpdateVisualState through the base class. That method also sets the
 * accessibility name to Text and the help text to a fixed phrase for each kind.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Threading;

namespace GalvaRia.UI
{
    /// <summary>
    /// GalvaRia 短暂反馈通知。
    /// </summary>
    public class GalvaRiaToast : GalvaRiaTemplatedControl
    {
        #region 常量
        private const string PseudoInfo = ":info";
        private const string PseudoSuccess = ":success";
        private const string PseudoWarning = ":warning";
        private const string PseudoError = ":error";
        private const string PseudoHasIcon = ":has-icon";
        #endregion

        #region 属性
        /// <summary>
        /// 通知种类。
        /// </summary>
        public static readonly StyledProperty<GalvaRiaToastKind> KindProperty =
            AvaloniaProperty.Register<GalvaRiaToast, GalvaRiaToastKind>(nameof(Kind), GalvaRiaToastKind.Info);

        /// <summary>
        /// 展示文本。
        /// </summary>
        public static readonly StyledProperty<string> TextProperty =
            AvaloniaProperty.Register<GalvaRiaToast, string>(nameof(Text), string.Empty);

        /// <summary>
        /// 可选图标资源键。
        /// </summary>
        public static readonly StyledProperty<string> IconKeyProperty =
            AvaloniaProperty.Register<GalvaRiaToast, string>(nameof(IconKey), string.Empty);

        static GalvaRiaToast()
        {
            // A change to any of the three properties recomputes all pseudo-classes and automation
            // data together.
            KindProperty.Changed.AddClassHandler<GalvaRiaToast>((toast, _) => toast.InvalidateVisualState());
            TextProperty.Changed.AddClassHandler<GalvaRiaToast>((toast, _) => toast.InvalidateVisualState());
            IconKeyProperty.Changed.AddClassHandler<GalvaRiaToast>((toast, _) => toast.InvalidateVisualState());
        }

        public GalvaRiaToastKind Kind
        {
            get => GetValue(KindProperty);
            set => SetValue(KindProperty, value);
        }

        public string Text
        {
            get => GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string IconKey
        {
            get => GetValue(IconKeyProperty);
            set => SetValue(IconKeyProperty, value);
        }
        #endregion


        public GalvaRiaToast()
        {
            // Applies the default Info state right away, since the Changed handlers do not fire
            // for default values.
            InvalidateVisualState();
        }

        protected override void UpdateVisualState()
        {
            // For the four named kinds exactly one of these flags is true; any other enum value
            // leaves all four off.
            PseudoClasses.Set(PseudoInfo, Kind == GalvaRiaToastKind.Info);
            PseudoClasses.Set(PseudoSuccess, Kind == GalvaRiaToastKind.Success);
            PseudoClasses.Set(PseudoWarning, Kind == GalvaRiaToastKind.Warning);
            PseudoClasses.Set(PseudoError, Kind == GalvaRiaToastKind.Error);
            // Keys made only of whitespace count as no icon.
            PseudoClasses.Set(PseudoHasIcon, !string.IsNullOrWhiteSpace(IconKey));
            AutomationProperties.SetName(this, Text);
            // Kinds outside the four named ones get an empty help text.
            AutomationProperties.SetHelpText(this, Kind switch
            {
                GalvaRiaToastKind.Info => "提示通知",
                GalvaRiaToastKind.Success => "成功通知",
                GalvaRiaToastKind.Warning => "警告通知",
                GalvaRiaToastKind.Error => "错误通知",
                _ => string.Empty
            });
        }
    }
}
