/*
 * Builds small clickable hosts for list actions: a text label or an icon inside a transparent,
 * non-focusable border with a hand cursor. Both text overloads build a centered text block and
 * hand it to one shared host builder, which adds hover underlining and tap handling. The icon
 * builder repeats the same host setup and tap handling but adds no underline. Every host carries
 * the "trade-operation-host" class. A tap is a left-button press caught in the tunnel phase,
 * marked handled, then forwarded to the callback.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;

namespace GalvaRia.CompositeControl.Trade.Lists;

/// <summary>
/// 백오피스 목록의 작은 액션 호스트를 만듭니다.
/// 문자 버튼과 아이콘 버튼은 인접 배치에서 중심선이 흔들리지 않도록 설정값을 분리합니다.
/// </summary>
public static class TradeListOperationControlFactory
{
    public static Border CreateText(string text, IBrush fg, Action onTap)
    {
        FxTextBlock textBlock = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextDecorations = null,
            Foreground = fg
        };

        return CreateTextHost(textBlock, onTap);
    }

    public static Border CreateText(string text, string foregroundKey, Action onTap)
    {
        FxTextBlock textBlock = new()
        {
            Text = text,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextDecorations = null
        };
        // Unlike the brush overload, the colour comes from SetForegroundKey instead of the
        // Foreground property.
        textBlock.SetForegroundKey(foregroundKey);

        return CreateTextHost(textBlock, onTap);
    }

    private static Border CreateTextHost(FxTextBlock textBlock, Action onTap)
    {
        FxBorder host = new()
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = textBlock,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            FocusAdorner = null
        };
        // 목록 헤더/행 간 시선을 맞추기 위해 클릭 칩 배경과 여백을 제거합니다.
        host.Classes.Add("trade-operation-host");

        // The underline shows only while the pointer is over the host and is cleared on exit, so
        // the text starts undecorated.
        host.PointerEntered += (_, _) => textBlock.TextDecorations = TextDecorations.Underline;
        host.PointerExited += (_, _) => textBlock.TextDecorations = null;
        // Registered for the tunnel phase so the host sees the press before its child does.
        // Marking it handled keeps the child's ordinary handlers from also reacting.
        host.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Right or middle presses return here without being marked handled, so they keep
            // routing.
            if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
            {
                return;
            }

            e.Handled = true;
            // With a null callback, the left press is still consumed but nothing runs.
            onTap?.Invoke();
        }, RoutingStrategies.Tunnel);

        return host;
    }

    public static Border CreateIcon(string iconKey, Action onTap)
    {
        // Hover feedback is left to the icon's hover fill key, so unlike the text host, no enter
        // or exit handlers are added.
        GalvaRiaIcon icon = new()
        {
            IconKey = iconKey,
            FillColorKey = "Brush.IconSecondary",
            HoverFillResourceKey = "Brush.IconActive",
            SizePattern = IconSizePattern.Control,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };

        FxBorder host = new()
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            Background = Brushes.Transparent,
            BorderBrush = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Child = icon,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false,
            FocusAdorner = null
        };
        // 아이콘 편집 버튼도 문자 클릭 버튼과 같은 투명 호스트 계약을 사용합니다.
        host.Classes.Add("trade-operation-host");

        host.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
            {
                return;
            }

            e.Handled = true;
            onTap?.Invoke();
        }, RoutingStrategies.Tunnel);

        return host;
    }
}
