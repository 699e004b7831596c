/*
 * Resolves Chinese variety names and lowercase variety prefixes from contract symbols, builds
 * small clickable text controls that underline while hovered, and shows trade success and failure
 * notifications. Success toasts are gated by a trade setting that counts as on when its accessor
 * cannot be resolved, and are posted to the UI thread. Failure toasts always go out, through the
 * notification service when one is registered and otherwise as a posted toast window.
 * HandleTradeError logs the full exception before showing the failure toast.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.CompositeControl.Trade.Notification;
using GalvaRia.Interface.Trade;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.UI;

namespace GalvaRia.Trade.Widgets.Common;

/// <summary>
/// 交易板块通用操作辅助类。
/// </summary>
public static class TradeOperationHelper
{
    #region 品种名获取

    /// <summary>
    /// 获取品种中文名。
    /// </summary>
    public static string GetVarietyName(string? symbol, Exchange_F exchange)
    {
        // An empty or null symbol returns an empty string without building a code, and the three
        // record overloads below return empty for a null record.
        if (string.IsNullOrEmpty(symbol)) return "";
        try
        {
            var code = new Code_F(symbol, exchange);
            var name = code.GetVarietyChineseName();
            // If no Chinese name is found, the raw symbol is shown instead, so callers always get
            // displayable text.
            return string.IsNullOrEmpty(name) ? symbol : name;
        }
        catch (Exception ex)
        {
            // Any failure while building the code or looking up the name is logged and falls back
            // to the symbol.
            LogHelper.Trade.LogError($"GetVarietyName({symbol}) error: {ex}");
            return symbol;
        }
    }

    /// <summary>
    /// 从持仓信息获取品种中文名。
    /// </summary>
    public static string GetVarietyName(PositionInfo? pos)
        => pos != null ? GetVarietyName(pos.Symbol, pos.Exchange) : "";

    /// <summary>
    /// 从报单信息获取品种中文名。
    /// </summary>
    public static string GetVarietyName(OrderInfo? order)
        => order != null ? GetVarietyName(order.Symbol, order.Exchange) : "";

    /// <summary>
    /// 从成交信息获取品种中文名。
    /// </summary>
    public static string GetVarietyName(TransactionInfo? txn)
        => txn != null ? GetVarietyName(txn.Symbol, txn.Exchange) : "";

    /// <summary>
    /// Takes the leading run of non-digits and lowercases it, e.g. "RB2501" gives "rb". When the
    /// first character is a digit, i stays 0 and the whole symbol is lowercased, e.g. "2501" gives
    /// "2501"; a symbol with no digits is also returned whole.
    /// </summary>
    public static string ExtractVarietyCode(string symbol)
    {
        if (string.IsNullOrEmpty(symbol)) return string.Empty;
        int i = 0;
        while (i < symbol.Length && !char.IsDigit(symbol[i])) i++;
        return i == 0 ? symbol.ToLower() : symbol[..i].ToLower();
    }

    #endregion

    #region 操作按钮

    /// <summary>
    /// 创建操作按钮（LinkButton 风格，悬停时显示下划线）。
    /// </summary>
    public static FxButton MakeOpBtn(string text, IBrush bg)
    {
        var txt = new FxTextBlock
        {
            Text = text, Foreground = bg,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
            TextDecorations = null
        };

        var btn = new FxButton
        {
            Content = txt,
            Size = GalvaRiaControlSize.Small,
            MinWidth = 0,
            Cursor = new Cursor(StandardCursorType.Hand),
            VerticalAlignment = VerticalAlignment.Center
        };

        // The underline is toggled on the inner text block captured by these closures, not on the
        // button itself.
        btn.PointerEntered += (_, _) => txt.TextDecorations = TextDecorations.Underline;
        btn.PointerExited += (_, _) => txt.TextDecorations = null;

        return btn;
    }

    /// <summary>
    /// A border-hosted text acts as a lighter link than a button; the transparent background keeps
    /// the whole area hit-testable, and it takes no keyboard focus.
    /// </summary>
    public static Border MakeInlineOpText(string text, IBrush foreground, Action? onTap)
    {
        var txt = new FxTextBlock
        {
            Text = text,
            Foreground = foreground,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextDecorations = null
        };

        var host = new FxBorder
        {
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = txt,
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false
        };

        host.PointerEntered += (_, _) => txt.TextDecorations = TextDecorations.Underline;
        host.PointerExited += (_, _) => txt.TextDecorations = null;
        // Registered on the tunnel route, so the host sees the press before its child. Only a
        // left-button press counts, and it is marked handled even when onTap is null.
        host.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
                return;

            e.Handled = true;
            onTap?.Invoke();
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        return host;
    }

    /// <summary>
    /// 创建底部操作按钮（中性色背景）。
    /// </summary>
    public static FxButton MakeBottomBtn(string text)
    {
        return new FxButton
        {
            Content = text,
            Foreground = Themes.Brushes["Brush.TextPrimary"],
            Size = GalvaRiaControlSize.Normal,
            Background = Themes.Brushes["Brush.SurfaceHover"],
            BorderBrush = Themes.Brushes["Brush.Border04"],
            BorderThickness = new Thickness(1),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
    }

    #endregion

    #region Toast 通知

    /// <summary>
    /// 显示全局成功 Toast 通知（使用 GalvaRia.CompositeControl）。
    /// </summary>
    public static void ShowSuccessToast(string title, string detail, string? accountTag = null)
    {
        // Success toasts are skipped only when the setting is explicitly false.
        if (!ShowTradePromptAtBottomRight())
            return;

        // Posting creates the window on the UI thread whatever thread reports the success; the
        // call returns before the toast is shown.
        Dispatcher.UIThread.Post(
            () => TradeToastWindow.Show(title, detail, isSuccess: true, accountTag));
    }

    public static void ShowErrorToast(string title, string detail, string? accountTag = null)
    {
        // Failure toasts ignore the bottom-right setting; the fallback window is used only when no
        // notification service is registered.
        ITradeToastNotificationService? service = ServiceLocator.TryGetService<ITradeToastNotificationService>();
        if (service is null)
        {
            Dispatcher.UIThread.Post(
                () => TradeToastWindow.Show(title, detail, isSuccess: false, accountTag));
            return;
        }

        service.NotifyFailure(title, detail, accountTag);
    }

    private static bool ShowTradePromptAtBottomRight()
        => ServiceLocator.TryGetService<ITradeSettingsAccessor>()?.ShowTradePromptAtBottomRight ?? true;

    /// <summary>
    /// 统一处理交易操作错误：记录日志 + Toast 通知。
    /// 替代各处重复的 catch 块。
    /// </summary>
    public static void HandleTradeError(string operationName, Exception ex, string? accountTag = null)
    {
        LogHelper.Trade.LogError($"{operationName} error: {ex}");
        // The log keeps the full exception while the toast shows only its message, under the
        // operation name with "失败" appended.
        ShowErrorToast(operationName + "失败", $"原因：{ex.Message}", accountTag);
    }

    #endregion
}
