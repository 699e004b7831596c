/*
 * Provides focus helpers and default interaction settings for overlays. The focus helpers capture
 * which element held focus before an overlay opens, pick the first element to focus inside it, and
 * later return focus to the captured element if it can still take focus. The interaction policy
 * holds default flags for overlay kinds, the tab mode to use when focus trapping is on or off, and
 * help text built from the enabled ways of closing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Linq;

namespace GalvaRia.UI
{
    /// <summary>
    /// 浮层基座的焦点解析与恢复工具。
    /// </summary>
    internal static class GalvaRiaOverlayFocusCoordinator
    {
        /// <summary>
        /// 捕获当前可恢复的焦点元素。
        /// </summary>
        public static IInputElement? CaptureCurrentFocus(Control? anchor, WindowBase? fallbackOwner = null)
        {
            // The owner window's focus is checked first; the anchor's top level is used only when
            // the owner is null or reports no focused element.
            IInputElement? focusedElement = fallbackOwner?.FocusManager?.GetFocusedElement();
            if (focusedElement is not null)
            {
                return focusedElement;
            }

            if (anchor is null)
            {
                return null;
            }

            return TopLevel.GetTopLevel(anchor)?.FocusManager?.GetFocusedElement();
        }

        /// <summary>
        /// 恢复到指定元素的焦点。
        /// </summary>
        public static void RestoreFocus(IInputElement? previouslyFocusedElement)
        {
            // Only Controls can be restored. A captured element that has been detached or disabled
            // since capture is silently skipped, so no exception or focus jump occurs.
            if (previouslyFocusedElement is not Control control)
            {
                return;
            }

            if (!control.IsAttachedToVisualTree() || !control.IsEffectivelyEnabled)
            {
                return;
            }

            control.Focus(NavigationMethod.Directional);
        }

        /// <summary>
        /// 解析打开时的初始焦点目标。
        /// </summary>
        public static Control? ResolveInitialFocusTarget(
            object? primaryContent,
            Control fallbackSurface,
            System.Func<Control, bool>? canFocus = null)
        {
            // Order of preference: the first acceptable focusable inside the content, then the
            // content control itself, then the first acceptable focusable inside fallbackSurface,
            // and finally null. A canFocus of null accepts every candidate.
            if (primaryContent is Control contentControl)
            {
                Control? focusableContent = FindFirstFocusableElement(contentControl, canFocus);
                if (focusableContent is not null)
                {
                    return focusableContent;
                }
            }

            if (primaryContent is Control potentialFocusTarget &&
                potentialFocusTarget.Focusable &&
                (canFocus?.Invoke(potentialFocusTarget) ?? true))
            {
                return potentialFocusTarget;
            }

            Control? fallbackFocus = FindFirstFocusableElement(fallbackSurface, canFocus);
            if (fallbackFocus is not null)
            {
                return fallbackFocus;
            }

            return null;
        }

        private static Control? FindFirstFocusableElement(Control root, System.Func<Control, bool>? canFocus)
        {
            // The framework's first focusable candidate is tried first. Only when canFocus rejects
            // it does a full scan of the visual descendants run.
            if (FocusManager.FindFirstFocusableElement(root) is not Control candidate)
            {
                return null;
            }

            if (canFocus?.Invoke(candidate) ?? true)
            {
                return candidate;
            }

            // The scan walks descendants of root but never root itself. It checks each control's
            // own IsVisible, IsEnabled and Focusable flags before asking canFocus.
            return root.GetVisualDescendants()
                .OfType<Control>()
                .FirstOrDefault(control =>
                    control.IsVisible &&
                    control.IsEnabled &&
                    control.Focusable &&
                    (canFocus?.Invoke(control) ?? true));
        }
    }

    /// <summary>
    /// F2 浮层默认交互语义约定。
    /// </summary>
    internal static class GalvaRiaOverlayInteractionPolicy
    {
        /// <summary>
        /// Escape 默认触发关闭。
        /// </summary>
        public const bool CloseOnEscapeDefault = true;

        /// <summary>
        /// 默认优先把焦点送入内容区。
        /// </summary>
        public const bool FocusBodyOnOpenDefault = true;

        /// <summary>
        /// 默认在关闭后恢复先前焦点。
        /// </summary>
        public const bool RestoreFocusOnCloseDefault = true;

        /// <summary>
        /// 默认启用浮层焦点围栏。
        /// </summary>
        public const bool TrapFocusDefault = true;

        /// <summary>
        /// 浮层默认使用 Once 导航模式，形成稳定的围栏入口。
        /// </summary>
        public const KeyboardNavigationMode DefaultTabNavigationMode = KeyboardNavigationMode.Once;

        /// <summary>
        /// Popover 默认按 F2 规范触发 light-dismiss 关闭。
        /// </summary>
        public const bool PopoverCloseOnLightDismissDefault = true;

        /// <summary>
        /// Dialog 默认不把遮罩点击视为关闭请求。
        /// </summary>
        public const bool DialogCloseOnBackdropPressedDefault = false;

        /// <summary>
        /// Modal 默认将遮罩点击视为关闭请求。
        /// </summary>
        public const bool ModalCloseOnScrimClickDefault = true;

        /// <summary>
        /// Drawer 默认仍显示遮罩，保持抽屉层级显式存在。
        /// </summary>
        public const bool DrawerShowScrimDefault = true;

        /// <summary>
        /// 按当前是否启用焦点围栏解析宿主真正应设置的 Tab 导航模式。
        /// </summary>
        /// <remarks>
        /// `TrapFocus` 是 F2 浮层的真实门禁，避免调用方先写 `Once` 之后又被禁用围栏后残留的状态误伤。
        /// </remarks>
        public static KeyboardNavigationMode ResolveEffectiveTabNavigationMode(bool trapFocus, KeyboardNavigationMode requestedMode)
        {
            // Example: with trapFocus false and a requested mode of Once, the result is Continue,
            // so Tab can leave the overlay. With trapFocus true, the requested mode is returned
            // unchanged.
            return trapFocus ? requestedMode : KeyboardNavigationMode.Continue;
        }

        /// <summary>
        /// Builds one of three sentences from which closing routes are enabled, inserting
        /// pointerOutsidePhrase and surfaceName verbatim. When both routes are disabled it returns
        /// an empty string, so no help text is shown.
        /// </summary>
        public static string ResolveCloseHelpText(string surfaceName, bool closeOnEscape, bool closeOnPointerOutside, string pointerOutsidePhrase)
        {
            if (closeOnEscape && closeOnPointerOutside)
            {
                return $"按 Escape 或{pointerOutsidePhrase}可关闭{surfaceName}";
            }

            if (closeOnEscape)
            {
                return $"按 Escape 可关闭{surfaceName}";
            }

            if (closeOnPointerOutside)
            {
                return $"{pointerOutsidePhrase}可关闭{surfaceName}";
            }

            return string.Empty;
        }
    }
}
