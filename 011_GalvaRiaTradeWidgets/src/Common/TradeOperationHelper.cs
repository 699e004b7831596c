/*
 * Shared helpers for trade widgets: finding a usable price to close a position, turning symbols
 * into variety names or codes, building small clickable text controls, and reporting results
 * through toasts. TryResolvePositionClosePrice tries several price sources in turn and checks each
 * one with IsUsablePositionClosePrice. TryGetArbitrageCloseCounterPrice supplies the price for
 * arbitrage limit orders. The toast helpers post to the UI thread, so trade callbacks on other
 * threads can call them. HandleTradeError logs the error and then shows the error toast.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Input;
using GalvaRia.Model;
using GalvaRia.Interface.Trade;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Logging;
using GalvaRia.UI;
using GalvaRia.CompositeControl.Trade.Notification;
using GalvaRia.Util;
namespace GalvaRia.Trade.Widgets.Common
{
    public static class TradeOperationHelper
    {
        /// <summary>
        /// Upper bound for a close price, held as a decimal; it is the same int.MaxValue bound that
        /// IsUsablePositionClosePrice applies to doubles.
        /// </summary>
        internal const decimal MaxPositionClosePrice = int.MaxValue;
        /// <summary>
        /// A price is usable when it is finite and no greater than int.MaxValue. Only arbitrage may
        /// be zero or negative, since a spread can be. For example, -3.5 passes for Arbitrage but
        /// fails for Futures, and NaN always fails.
        /// </summary>
        internal static bool IsUsablePositionClosePrice(double price, ProductClass productClass)
        {
            return double.IsFinite(price) &&
                   price <= (double)int.MaxValue &&
                   (productClass == ProductClass.Arbitrage || price > 0d);
        }

        internal static bool TryResolvePositionClosePrice(
            ITradeQuoteService quoteService,
            PositionInfo position,
            OrderSide side,
            OrderType orderType,
            out double price)
        {
            // Seeds the out value with the average holding price, or 0 when there is no position.
            // Later steps keep this value when no better quote is found.
            price = position?.HoldAvgPrice ?? 0d;
            if (position == null) return false;
            var productClass = position.ProductClass;
            // Market orders take no quote lookup: the average holding price is the close price if
            // it passes the usability check.
            if (orderType == OrderType.Market)
                return IsUsablePositionClosePrice(price, productClass);

            // Arbitrage limit orders price only from the opposite side of the book. On failure the
            // out value is left as NaN, not the holding price.
            if (productClass == ProductClass.Arbitrage && orderType == OrderType.Limit)
            {
                if (!TryGetArbitrageCloseCounterPrice(quoteService, position.Symbol, position.Exchange, side, out price))
                    return false;
                return IsUsablePositionClosePrice(price, productClass);
            }

            if (quoteService == null) return false;

            double quotePrice;
            // First choice is the service's own order quote for this type and side, used only if
            // it passes the usability check.
            if (quoteService.GetOrderQuote(position.Symbol, position.Exchange, orderType, side, out quotePrice) &&
                IsUsablePositionClosePrice(quotePrice, productClass))
            {
                price = quotePrice;
                return true;
            }

            // Falls back to the raw quote; if even that is missing, false is returned and the out
            // value still holds the holding price.
            if (!quoteService.GetQuoteInfo(position.Symbol, position.Exchange, out var quote))
                return false;

            // A sell closes against the best bid and a buy against the best ask. If that price is
            // unusable, the last price is tried, and otherwise the holding price stays. For
            // example, a Sell with BidPrice1 NaN and LastPrice 512 gives 512. The final check then
            // validates whichever value was kept.
            var directional = side == OrderSide.Sell ? quote.BidPrice1 : quote.AskPrice1;
            if (IsUsablePositionClosePrice(directional, productClass))
                price = directional;
            else if (IsUsablePositionClosePrice(quote.LastPrice, productClass))
                price = quote.LastPrice;

            return IsUsablePositionClosePrice(price, productClass);
        }

        /// <summary>
        /// The level-1 price on the side a close would hit counts only when that level has volume.
        /// A Buy with AskVolume1 0 fails even if AskPrice1 is finite. Only finiteness is checked
        /// here, so negative spreads pass and the caller applies the full usability check.
        /// </summary>
        internal static bool TryGetArbitrageCloseCounterPrice(
            ITradeQuoteService quoteService,
            string symbol,
            Exchange_F exchange,
            OrderSide side,
            out double price)
        {
            price = double.NaN;
            if (quoteService == null || !quoteService.GetQuoteInfo(symbol, exchange, out var quote))
                return false;

            var isBuy = side == OrderSide.Buy;
            var hasCloseCounterQuote = isBuy ? quote.AskVolume1 > 0 : quote.BidVolume1 > 0;
            var closeCounterPrice = isBuy ? quote.AskPrice1 : quote.BidPrice1;
            if (!hasCloseCounterQuote || !double.IsFinite(closeCounterPrice))
                return false;

            price = closeCounterPrice;
            return true;
        }

        /// <summary>
        /// Returns "" for an empty symbol. It falls back to the symbol itself when Code_F gives no
        /// name or throws, so display code always gets text; a thrown error is also logged.
        /// </summary>
        public static string GetVarietyName(string symbol, Exchange_F exchange)
        {
            if (string.IsNullOrEmpty(symbol)) return "";
            try
            {
                var code = new Code_F(symbol, exchange);
                var name = code.GetVarietyChineseName();
                return string.IsNullOrEmpty(name) ? symbol : name;
            }
            catch (Exception ex)
            {
                LogHelper.Trade.LogError($"GetVarietyName({symbol}) error: {ex}");
                return symbol;
            }
        }

        /// <summary>
        /// Null-tolerant overloads: a null position, order or transaction gives "", otherwise they
        /// defer to the symbol and exchange form.
        /// </summary>
        public static string GetVarietyName(PositionInfo pos)
        {
            return pos != null ? GetVarietyName(pos.Symbol, pos.Exchange) : "";
        }

        public static string GetVarietyName(OrderInfo order)
        {
            return order != null ? GetVarietyName(order.Symbol, order.Exchange) : "";
        }

        public static string GetVarietyName(TransactionInfo txn)
        {
            return txn != null ? GetVarietyName(txn.Symbol, txn.Exchange) : "";
        }

        /// <summary>从合约代码提取品种代码（如 au2606→au，sc2605→sc）</summary>
        public static string ExtractVarietyCode(string symbol)
        {
            if (string.IsNullOrEmpty(symbol)) return string.Empty;
            // Counts the leading non-digit characters. A symbol with no digits keeps its full
            // length, so "SR" becomes "sr".
            int i = 0;
            while (i < symbol.Length && !char.IsDigit(symbol[i])) i++;
            // When i is 0 the symbol starts with a digit, so there is no letter prefix and the
            // whole symbol is returned in lower case.
            if (i <= 0) return symbol.ToLower();
            return symbol.Substring(0, i).ToLower();
        }

        /// <summary>
        /// The brush argument colours the text, not the button background. Underlining on pointer
        /// enter and removing it on exit makes the button look like a link.
        /// </summary>
        public static FxButton MakeOpBtn(string text, IBrush bg)
        {
            var tb = new FxTextBlock
            {
                Text = text,
                Foreground = bg,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextDecorations = null
            };
            var btn = new FxButton
            {
                Content = tb,
                Size = GalvaRiaControlSize.Small,
                MinWidth = 0,
                Cursor = new Cursor(StandardCursorType.Hand),
                VerticalAlignment = VerticalAlignment.Center
            };
            btn.PointerEntered += (_, _) => tb.TextDecorations = TextDecorations.Underline;
            btn.PointerExited += (_, _) => tb.TextDecorations = null;
            return btn;
        }

        /// <summary>
        /// Builds a link-style text host. The transparent background, unlike a null one, lets the
        /// whole border area receive pointer events, not just the glyphs.
        /// </summary>
        public static Border MakeInlineOpText(string text, IBrush foreground, Action onTap)
        {
            var valueText = new FxTextBlock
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
                Child = valueText,
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false
            };

            host.PointerEntered += (_, _) => valueText.TextDecorations = TextDecorations.Underline;
            host.PointerExited += (_, _) => valueText.TextDecorations = null;
            // Tunnel routing runs this before child controls see the press, and non-left presses
            // are ignored. Marking the event handled stops the press from also reaching the
            // elements that would otherwise handle it after the host.
            host.AddHandler(InputElement.PointerPressedEvent, (_, e) =>
            {
                if (!e.GetCurrentPoint(host).Properties.IsLeftButtonPressed)
                {
                    return;
                }

                e.Handled = true;
                onTap?.Invoke();
            }, RoutingStrategies.Tunnel, handledEventsToo: false);

            return host;
        }

        /// <summary>
        /// Medium bordered button coloured by theme brush keys; the caller wires its click
        /// behaviour.
        /// </summary>
        public static FxButton MakeBottomBtn(string text)
        {
            return new FxButton
            {
                Content = text,
                Foreground = Themes.Brushes["Brush.TextPrimary"],
                Size = GalvaRiaControlSize.Medium,
                Background = Themes.Brushes["Brush.SurfaceHover"],
                BorderBrush = Themes.Brushes["Brush.Border04"],
                BorderThickness = new Avalonia.Thickness(1),
                Cursor = new Cursor(StandardCursorType.Hand)
            };
        }

        /// <summary>
        /// Success toasts are shown only when the bottom-right prompt setting is on. The setting
        /// counts as on when no settings accessor is registered.
        /// </summary>
        public static void ShowSuccessToast(string title, string detail, string accountTag = null)
        {
            if (!ShowTradePromptAtBottomRight()) return;

            Dispatcher.UIThread.Post(() => TradeToastWindow.Show(title, detail, true, accountTag));
        }

        /// <summary>
        /// Error toasts ignore that setting. They go through the notification service when one is
        /// registered, and otherwise open the toast window directly on the UI thread.
        /// </summary>
        public static void ShowErrorToast(string title, string detail, string accountTag = null)
        {
            var service = ServiceLocator.TryGetService<ITradeToastNotificationService>();
            if (service == null)
            {
                Dispatcher.UIThread.Post(() => TradeToastWindow.Show(title, detail, false, accountTag));
                return;
            }

            service.NotifyFailure(title, detail, accountTag);
        }

        private static bool ShowTradePromptAtBottomRight()
        {
            return ServiceLocator.TryGetService<ITradeSettingsAccessor>()?.ShowTradePromptAtBottomRight ?? true;
        }

        /// <summary>
        /// Logs the full exception, including the stack trace, but shows only ex.Message to the
        /// user, under a title built from the operation name with a failure suffix.
        /// </summary>
        public static void HandleTradeError(string operationName, Exception ex, string accountTag = null)
        {
            LogHelper.Trade.LogError($"{operationName} error: {ex}");
            ShowErrorToast($"{operationName}失败", $"原因：{ex.Message}", accountTag);
        }
    }
}
