using System;
using System.Collections.Generic;
using System.Globalization;
using GalvaRia.Interface.Auth;
using GalvaRia.Interface.QuoteResponse;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Widgets;

/// <summary>
/// One cached trade-history row: the texts and brush keys the row presenter shows.
/// </summary>
internal sealed record TradeHistoryRowData(TradeHistoryRowDisplay Display);

/// <summary>
/// What differs between the stock and the futures trade-history pages: the requested fields, the
/// column headers and layout, how a reply is cleaned up and how one trade becomes a row.
/// TradeHistoryWidget picks one per security and calls Reset before each load.
/// </summary>
internal abstract class TradeHistoryProfile
{
    /// <summary>The security of the current load; BadSecurity before the first Reset.</summary>
    protected Security Security { get; private set; } = Security.BadSecurity;

    public abstract IReadOnlyList<QuoteField> TradeFields { get; }

    public abstract IReadOnlyList<string> Headers { get; }

    public virtual void Reset(Security security, IAuthenticationService authService)
    {
        Security = security;
    }

    /// <summary>State that must survive a reply, such as the last position change; none by default.</summary>
    public virtual object? CaptureState() => null;

    public virtual void RestoreState(object? state)
    {
    }

    /// <summary>Rows to show for a reply; by default the reply's rows as they come.</summary>
    public virtual IEnumerable<TradeHistroyDataItem> NormalizeReply(
        IHistoryTradeReplyData reply,
        StreamingListBase.KeyAction action,
        int requestCount) => reply.data;

    public abstract TradeHistoryRowData CreateRow(
        TradeHistroyDataItem item,
        StreamingListBase.KeyAction action,
        string? priceFormat,
        double preClose);

    public abstract TradeHistoryColumnLayout BuildColumnLayout(
        double availableWidth,
        bool isMultiStockPage,
        TradeHistory.WidgetMode mode);

    /// <summary>A missing price (NaN or infinite) shows as "--".</summary>
    protected static string FormatPrice(double price, string? priceFormat) =>
        double.IsFinite(price) ? price.ToString(priceFormat ?? "F2", CultureInfo.InvariantCulture) : "--";

    /// <summary>
    /// Rise, fall or unchanged against the previous close; a price or close that cannot be
    /// compared, or a zero price (no trade), gets the neutral text brush, as FieldColorKeyConverter does.
    /// </summary>
    protected static string GetPriceBrush(double price, double preClose)
    {
        if (!double.IsFinite(price) || !double.IsFinite(preClose) || price == 0)
        {
            return "Brush.TextSecondary";
        }

        if (price == preClose)
        {
            return "Brush.DataUnchanged";
        }

        return price > preClose ? "Brush.DataRise" : "Brush.DataFall";
    }
}
