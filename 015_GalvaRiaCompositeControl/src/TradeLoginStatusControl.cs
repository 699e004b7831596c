/*
 * Shows one of three icons for a trade login state: a red failure icon, a green success icon, or a
 * spinning connecting icon. All three icons are built once in the constructor. Whenever
 * LoginStatus changes, a class handler registered in the static constructor swaps the matching
 * icon into the panel's children. While connecting, an endless one-second rotation runs on the
 * icon until the next status change cancels it.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using GalvaRia.UI;
using System;
using System.Threading;

namespace GalvaRia.CompositeControl
{
    public class TradeLoginStatusControl : StackPanel
    {
        /// <summary>
        /// 供外部控制登录状态图标
        /// </summary>
        public static readonly StyledProperty<ConnectStatus> LoginStatusProperty =
            AvaloniaProperty.Register<TradeLoginStatusControl, ConnectStatus>(nameof(LoginStatus), ConnectStatus.LoginFailed);

        public ConnectStatus LoginStatus
        {
            get => GetValue(LoginStatusProperty);
            set => SetValue(LoginStatusProperty, value);
        }


        private readonly GalvaRiaIcon? _iconLoginSuccess;
        private readonly GalvaRiaIcon? _iconLoginFail;
        private readonly GalvaRiaIcon? _iconConnecting;
        private Animation? _rotateAnimation;
        private CancellationTokenSource? _rotateCts;

        static TradeLoginStatusControl()
        {
            // Registered once for the type; it fires for any instance whenever its LoginStatus
            // value actually changes.
            LoginStatusProperty.Changed.AddClassHandler<TradeLoginStatusControl>((control, e) => control.OnLoginStatusChanged(e));
        }

        private void OnLoginStatusChanged(AvaloniaPropertyChangedEventArgs e)
        {
            if (e.NewValue is ConnectStatus)
            {
                UpdateLoginStatus();
            }
        }
        public TradeLoginStatusControl()
        {
            this._iconLoginSuccess = new GalvaRiaIcon("GeometryGroup.LoginSuccess", "Brush.Green6", "Brush.Green6") { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, SizePattern = IconSizePattern.Control };
            this._iconLoginFail = new GalvaRiaIcon("GeometryGroup.LoginFail", "Brush.Red6", "Brush.Red6") { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, SizePattern = IconSizePattern.Control };
            this._iconConnecting = new GalvaRiaIcon("GeometryGroup.Connect", "Brush.IconSecondary", "Brush.IconSecondary") { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, SizePattern = IconSizePattern.Control };
            CreateRotateAnimation();
            // The animation's setters target RotateTransform.AngleProperty, so this transform must
            // be present before RunAsync is called. The 0.5, 0.5 origin makes the icon spin around
            // its centre.
            this._iconConnecting.RenderTransform = new RotateTransform();
            this._iconConnecting.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            this.Children.Add(_iconLoginFail);
        }

        private void CreateRotateAnimation()
        {
            // Keyframes at cue 0 and cue 1 take the angle from 0 to 360 degrees over one second,
            // repeating until the token is cancelled.
            _rotateAnimation = new Animation
            {
                Duration = TimeSpan.FromSeconds(1),
                IterationCount = IterationCount.Infinite,

                Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0),
                    Setters =
                    {
                        new Setter(RotateTransform.AngleProperty, 0.0)
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters =
                    {
                        new Setter(RotateTransform.AngleProperty, 360.0)
                    }
                }
            }
            };
        }

        private void UpdateLoginStatus()
        {
            // Clearing the children and cancelling any running spin first leaves exactly one icon
            // and stops an old rotation, whatever the new state is. Setting the source to null
            // prevents a later Cancel on a disposed source.
            this.Children.Clear();
            _rotateCts?.Cancel();
            _rotateCts?.Dispose();
            _rotateCts = null;

            switch (LoginStatus)
            {
                case ConnectStatus.Connecting:
                    this.Children.Add(this._iconConnecting);

                    _rotateCts = new CancellationTokenSource();
                    // The returned task is not awaited; the rotation stops only when _rotateCts is
                    // cancelled.
                    _rotateAnimation?.RunAsync(_iconConnecting, _rotateCts.Token);

                    break;
                case ConnectStatus.LoginSuccess:
                    this.Children.Add(this._iconLoginSuccess);

                    break;
                // Every status other than Connecting or LoginSuccess shows the failure icon.
                default:
                    this.Children.Add(this._iconLoginFail);
                    break;
            }
        }
    }
}
