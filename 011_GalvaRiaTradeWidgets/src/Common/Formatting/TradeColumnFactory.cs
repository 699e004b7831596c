/*
 * Builds sortable, right-aligned DataGrid template columns whose cells are text blocks, each
 * showing one numeric value from a row item. Each public column method pairs a caller-supplied
 * selector with a TradeNumericFormat field kind and passes a cell-building lambda to Build, which
 * delegates column creation to TradeWidgetUiFactory. Every numeric cell goes through
 * CreateValueText, where a brush resource key, when given, takes precedence over a direct brush.
 * PnL columns, and Ratio columns with colorByPnL, choose that key from the sign of the value.
 * Selectors are called from inside the cell lambdas, not when the column is built.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.Model;
using GalvaRia.UI;
using System;

namespace GalvaRia.Trade.Widgets.Common.Formatting
{
    public static class TradeColumnFactory
    {
        /// <summary>
        /// Formats with two decimals and trims trailing zeros, so 1234.5 shows "1234.5" and 7.00
        /// shows "7". A non-null foreground is applied as a fixed brush, because the key argument
        /// is then null. With no brush, the text uses the "Brush.TextPrimary" key instead.
        /// </summary>
        public static DataGridTemplateColumn Money<TItem>(string header,
                                                          Func<TItem, double?> selector,
                                                          double width,
                                                          string sortMemberPath = null,
                                                          IBrush foreground = null) where TItem : class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) => CreateValueText(
                                    TradeNumericFormat.Format(selector(item), TradeFieldKind.Money),
                                    foreground,
                                    foreground == null ? "Brush.TextPrimary" : null
                                )
                                );
        }

        /// <summary>
        /// Shows two-decimal PnL coloured by sign. For example, -12.5 renders "-12.5" with the
        /// "Brush.DataFall" key, and 3 renders with "Brush.DataRise". Zero, or null (shown as
        /// "--"), uses "Brush.TextPrimary".
        /// </summary>
        public static DataGridTemplateColumn PnL<TItem>(string header, Func<TItem, double?> selector, double width, string sortMemberPath = null) where TItem: class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) =>
                                {
                                    // The value is read once so that the displayed text and the
                                    // sign used for colouring come from the same value.
                                    var v = selector(item);
                                    return CreateValueText(
                                        TradeNumericFormat.Format(v, TradeFieldKind.PnL),
                                        null,
                                        ResolvePnLBrushKey(v)
                                    );
                                });
        }

        /// <summary>
        /// The number of decimal places comes from the item's Security through TradeNumericFormat,
        /// and a null or bad security falls back to two digits. securitySelector is evaluated for
        /// every cell alongside valueSelector.
        /// </summary>
        public static DataGridTemplateColumn Price<TItem>(string header,
                                                          Func<TItem, double?> valueSelector,
                                                          Func<TItem, Security> securitySelector,
                                                          double width,
                                                          string sortMemberPath = null) where TItem : class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) => CreateValueText(
                                    TradeNumericFormat.Format(valueSelector(item), TradeFieldKind.Price, securitySelector(item)),
                                    null,
                                    "Brush.TextPrimary"
                                )
                                );
        }

        /// <summary>
        /// Uses the same digit resolution as Price, since TradeNumericFormat formats the PriceDiff
        /// kind the same way as Price.
        /// </summary>
        public static DataGridTemplateColumn PriceDiff<TItem>(string header,
                                                              Func<TItem, double?> valueSelector,
                                                              Func<TItem, Security> securitySelector,
                                                              double width,
                                                              string sortMemberPath = null) where TItem : class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) => CreateValueText(TradeNumericFormat.Format(valueSelector(item),
                                                                                       TradeFieldKind.PriceDiff,
                                                                                       securitySelector(item)),
                                                             null,
                                                             "Brush.TextPrimary")
                                );
        }

        /// <summary>
        /// Does not use TradeNumericFormat: the int is printed with its own parameterless
        /// ToString(), which follows the current culture, and a null value shows "--".
        /// </summary>
        public static DataGridTemplateColumn Volume<TItem>(string header, Func<TItem, int?> selector, double width, string sortMemberPath = null) where TItem: class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) =>
                                {
                                    var v = selector(item);
                                    return CreateValueText(v.HasValue ? v.Value.ToString() : "--", null, "Brush.TextPrimary");
                                });
        }

        /// <summary>
        /// The value is treated as a fraction and multiplied by 100, so 0.1234 shows "12.34%" and
        /// 0.05 shows "5%". With colorByPnL, the sign of the raw ratio picks the rise or fall key;
        /// otherwise the text stays on the primary key.
        /// </summary>
        public static DataGridTemplateColumn Ratio<TItem>(string header,
                                                          Func<TItem, double?> selector,
                                                          double width,
                                                          string sortMemberPath = null,
                                                          bool colorByPnL = false) where TItem : class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) =>
                                {
                                    var v = selector(item);
                                    return CreateValueText(
                                        TradeNumericFormat.Format(v, TradeFieldKind.Ratio),
                                        null,
                                        colorByPnL ? ResolvePnLBrushKey(v) : "Brush.TextPrimary"
                                    );
                                });
        }

        /// <summary>
        /// Rounds to four decimals and then trims trailing zeros, so 0.123456 shows "0.1235" and
        /// 0.5 shows "0.5".
        /// </summary>
        public static DataGridTemplateColumn Greek<TItem>(string header, Func<TItem, double?> selector, double width, string sortMemberPath = null) where TItem : class
        {
            return Build<TItem>(header,
                                width,
                                sortMemberPath,
                                (item, _) => CreateValueText(
                                    TradeNumericFormat.Format(selector(item),
                                                              TradeFieldKind.Greek),
                                    null,
                                    "Brush.TextPrimary"
                                )
                                );
        }

        /// <summary>
        /// Shared column setup for every public factory: sorting is always enabled and content is
        /// right-aligned. The minimum width is the requested width minus 10, but never less than
        /// 40, so width 90 gives 80 and width 45 gives 40. The two-argument cell factory is adapted
        /// to a one-argument form by passing null as the second argument, which none of the lambdas
        /// here reads.
        /// </summary>
        private static DataGridTemplateColumn Build<TItem>(string header,
                                                           double width,
                                                           string sortMemberPath,
                                                           Func<TItem, object, Control> cellFactory) where TItem : class
        {
            return TradeWidgetUiFactory.CreateTradeTemplateColumn<TItem>(header: header,
                                                                  width: width,
                                                                  minWidth: Math.Max(40, width - 10),
                                                                  cellFactory: item => cellFactory(item, null),
                                                                  sortMemberPath: sortMemberPath,
                                                                  canUserSort: true,
                                                                  contentTextAlignment: TextAlignment.Right);
        }

        /// <summary>
        /// Produces the numeric cell control: right-aligned, vertically centred, with an 8-unit
        /// horizontal margin and the Smallest font-size key.
        /// </summary>
        private static FxTextBlock CreateValueText(string text, IBrush foreground, string foregroundKey = null)
        {
            var textBlock = new FxTextBlock
            {
                Text = text,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
            };

            // A non-blank key wins and the foreground argument is ignored, so callers pass a null
            // key when they want an explicit brush to apply.
            if (!string.IsNullOrWhiteSpace(foregroundKey))
            {
                textBlock.SetForegroundKey(foregroundKey);
            }
            else
            {
                // Without a key, the given brush is used; if that is null, the brush is looked up
                // under "Brush.TextPrimary" in Themes.Brushes when the cell is created.
                textBlock.Foreground = foreground ?? Themes.Brushes["Brush.TextPrimary"];
            }
            textBlock.SetFontSizeKey(FontKeys.Smallest);
            return textBlock;
        }

        /// <summary>
        /// Maps the sign of a value to a brush key: positive maps to rise, negative to fall, and
        /// null or exactly zero to the primary text key.
        /// </summary>
        private static string ResolvePnLBrushKey(double? value)
        {
            if (!value.HasValue || value.Value == 0)
            {
                return "Brush.TextPrimary";
            }
            return value.Value > 0 ? "Brush.DataRise" : "Brush.DataFall";
        }

        /// <summary>
        /// Creates a primary-colored text block for symbol/name columns (not numbers).
        /// </summary>
        public static FxTextBlock PrimaryText(string text)
        {
            // Unlike numeric cells, this text is centred, and a null string becomes empty rather
            // than "--".
            var textBlock = new FxTextBlock
            {
                Text = text ?? string.Empty,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0),
            };
            // The primary text key is always used; unlike CreateValueText, this method offers no
            // brush override.
            textBlock.SetForegroundKey("Brush.TextPrimary");
            textBlock.SetFontSizeKey(FontKeys.Smallest);
            return textBlock;
        }
    }
}
