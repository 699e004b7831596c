/*
 * Builds a login-form field that wraps a supplied input control with optional header and tail
 * icons. Repaint places these in a dock panel with a bottom separator line that turns active while
 * the input has focus. ApplyModernLoginStyle then moves the input and tail out of that panel into
 * a rounded, bordered box whose brushes follow hover and focus. It finds the input in the current
 * content, so Repaint has to run before it, otherwise an empty grid takes the input's place.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.ServiceBase;
using GalvaRia.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalvaRia.Product.LoginBox
{
    public class IconInput : UserControl
    {
        private const string ModernLoginInputDefaultBackgroundBrushKey = "LoginBox.FormInputBackground";
        private const string ModernLoginInputInteractiveBackgroundBrushKey = "Brush.Black8";
        private const string ModernLoginInputDefaultBorderBrushKey = "LoginBox.FormBorder";
        private const string ModernLoginInputHoverBorderBrushKey = "Brush.Black6";
        private const string ModernLoginInputEditingBorderBrushKey = "Brush.BorderBrand";

		public Control Header;
		public Control Tail;
        /// <summary>
        /// One separator instance is shared by every Repaint call and is also used to tell the
        /// separator apart from the input when detaching.
        /// </summary>
        private Border separator = new FxBorder { Height = 1 };
		private GalvaRiaIcon HeaderIcon;

        public IconInput()
        {
            ThemeMetricAutoBinder.EnableFor(this);
        }

        public IconInput(Control input, string headerImageKey = "", String tailImageKey = "")
        {
            RepaintByImageKey(input, headerImageKey, tailImageKey);
        }


        /// <summary>
        /// An empty key leaves the current Header or Tail as it is, so ("", "eye") keeps the
        /// existing header and only swaps in a new tail icon.
        /// </summary>
        public void RepaintByImageKey(Control input, string headerImageKey = "", string tailImageKey = "")
        {
            if (!string.IsNullOrEmpty(headerImageKey))
            {
                HeaderIcon = new GalvaRiaIcon(headerImageKey);
                Header = HeaderIcon;
            }
            if (!string.IsNullOrEmpty(tailImageKey))
            {
                Tail = new GalvaRiaIcon(tailImageKey);
            }

            Repaint(input, Header, Tail);
        }

        public void Repaint(
            Control input,
            Control header,
            Control tail)
        {
            DockPanel dockPanel = new FxDockPanel();
            separator.SetBackgroundKey("Brush.TextSecondary");
            // The separator is docked first so it spans the full width beneath the header, input
            // and tail.
            dockPanel.AddChild(separator, Avalonia.Controls.Dock.Bottom);
            if (header != null)
                dockPanel.AddChild(header, Avalonia.Controls.Dock.Left);
            if (tail != null)
                dockPanel.AddChild(tail, Avalonia.Controls.Dock.Right);

            input.GotFocus += (a, b) =>
                separator.SetBackgroundKey("Brush.TextActive");

            input.LostFocus += (a, b) =>
                separator.SetBackgroundKey("Brush.TextSecondary");


            // The input is added after the header and tail so it takes the space they leave
            // between them.
            dockPanel.AddChild(input, Avalonia.Controls.Dock.Left);

            Content = dockPanel;
        }

        public void ApplyModernLoginStyle()
        {
            FxDockPanel dockPanel = new FxDockPanel
            {
                LastChildFill = true
            };

            // The input and tail are removed from the old panel before being re-parented, since a
            // control can only have one visual parent. The header stays in the old panel and is
            // not part of the new layout.
            Control input = DetachInput();
            DetachTail();

            if (Tail != null)
                dockPanel.AddChild(Tail, Avalonia.Controls.Dock.Right);

            dockPanel.AddChild(input, Avalonia.Controls.Dock.Left);

            var inputHost = new FxBorder
            {
                Height = 44,
                CornerRadius = new Avalonia.CornerRadius(4),
                BorderThickness = new Avalonia.Thickness(1),
                Child = dockPanel
            };

            // These flags are captured by the handlers below, so each call keeps its own hover and
            // focus state.
            bool isPointerOver = false;
            bool isInputFocused = false;

            inputHost.SetBackgroundKey(ModernLoginInputDefaultBackgroundBrushKey);
            inputHost.SetBorderBrushKey(ModernLoginInputDefaultBorderBrushKey);

            inputHost.PointerEntered += (a, b) =>
            {
                isPointerOver = true;
                ApplyState();
            };
            inputHost.PointerExited += (a, b) =>
            {
                isPointerOver = false;
                ApplyState();
            };
            // Bubbling focus events from controls inside the input also count, so a composite
            // input marks the box as focused.
            input.AddHandler<FocusChangedEventArgs>(InputElement.GotFocusEvent, (a, b) =>
            {
                isInputFocused = true;
                ApplyState();
            }, Avalonia.Interactivity.RoutingStrategies.Bubble, false);
            input.AddHandler<FocusChangedEventArgs>(InputElement.LostFocusEvent, (a, b) =>
            {
                isInputFocused = false;
                ApplyState();
            }, Avalonia.Interactivity.RoutingStrategies.Bubble, false);

            // Focus outranks hover: with the pointer over a focused input, the editing border is
            // shown rather than the hover border.
            void ApplyState()
            {
                if (isInputFocused)
                {
                    inputHost.SetBackgroundKey(ModernLoginInputInteractiveBackgroundBrushKey);
                    inputHost.SetBorderBrushKey(ModernLoginInputEditingBorderBrushKey);
                    return;
                }

                if (isPointerOver)
                {
                    inputHost.SetBackgroundKey(ModernLoginInputInteractiveBackgroundBrushKey);
                    inputHost.SetBorderBrushKey(ModernLoginInputHoverBorderBrushKey);
                    return;
                }

                inputHost.SetBackgroundKey(ModernLoginInputDefaultBackgroundBrushKey);
                inputHost.SetBorderBrushKey(ModernLoginInputDefaultBorderBrushKey);
            }

            Control DetachInput()
            {
                if (Content is DockPanel oldDockPanel)
                {
                    Control foundInput = null;
                    // The first child that is not the header, the tail or the separator is taken
                    // to be the input.
                    foreach (Control child in oldDockPanel.Children)
                    {
                        if (child == Header || child == Tail || child == separator)
                            continue;

                        foundInput = child;
                        break;
                    }

                    if (foundInput != null)
                    {
                        oldDockPanel.Children.Remove(foundInput);
                        return foundInput;
                    }
                }

                // Used when the content is not a dock panel or holds no such child, as with a
                // control made by the parameterless constructor.
                return new FxGrid();
            }

            void DetachTail()
            {
                if (Tail != null && Content is DockPanel dockPanelWithTail)
                {
                    if (dockPanelWithTail.Children.Contains(Tail))
                        dockPanelWithTail.Children.Remove(Tail);
                }
            }

            // This replaces the old dock panel, which by now no longer holds the input or the
            // tail.
            Content = inputHost;
        }
    }
}
