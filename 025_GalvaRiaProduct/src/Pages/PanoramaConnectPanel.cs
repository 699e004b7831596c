/*
 * Loads a Stock Connect fund snapshot for the selected direction and renders it as a panel:
 * per-channel quota bars, a unit note and two statistic cards. The direction choice re-runs
 * Refresh, which hands an async load to _request along with a failure callback. The failure
 * callback shows a retry placeholder that calls Refresh again. Each value is shown only when its
 * disclosure date matches the snapshot's status date; otherwise it falls back to "--". Stop
 * cancels the pending load and Dispose releases the request.
 */
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.Model.StockConnect;
using GalvaRia.ServiceBase.Infrastructure;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace GalvaRia.Product.Pages;

internal sealed class PanoramaConnectPanel : UserControl, IDisposable
{
    private readonly PanoramaRequest _request;
    private readonly PanoramaSection _section = new("沪深港通");
    /// <summary>
    /// The last constructor argument is left as given. Changing the selection reloads through
    /// Refresh, and the selected text decides whether the south branch is used throughout the load.
    /// </summary>
    private readonly PanoramaChoices _direction = new("沪深港通方向", ["北向", "南向"], "北向", true);
    internal PanoramaConnectPanel(Func<bool> active)
    {
        _request = new(active); _section.Actions.Children.Add(_direction);
        _direction.Changed += _ => Refresh(); _section.Body.Content = PanoramaUi.Empty("正在读取沪深港通…");
        Content = _section;
    }
    internal void Refresh() => _request.Start(async token =>
    {
        // When no fund service is registered, the load throws instead of rendering anything.
        var service = ServiceLocator.TryGetService<IStockConnectFundService>() ?? throw new InvalidOperationException("资金服务未连接");
        var south = _direction.Selected == "南向"; var snapshot = await service.GetSnapshotAsync(south ? StockConnectDirection.South : StockConnectDirection.North, token);
        // A cancelled load leaves the current content untouched and never writes stale results.
        if (token.IsCancellationRequested) return;
        _section.Meta.Text = snapshot.StatusTime?.ToString("MM-dd") ?? "--";
        // Rows 0 and 1 hold the two channel bars, row 2 the note, row 3 is a stretching gap and
        // row 4 the statistic cards.
        var grid = new FxGrid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"), Margin = new Avalonia.Thickness(12, 0, 12, 12) };
        for (var i = 0; i < 2; i++)
        {
            var channel = i == 0 ? StockConnectChannel.ShanghaiConnect : StockConnectChannel.ShenzhenConnect;
            var quote = snapshot.Quotes.FirstOrDefault(item => item.Channel == channel);
            var label = south ? i == 0 ? "港股通(沪)" : "港股通(深)" : i == 0 ? "沪股通余额" : "深股通余额";
            // The quota counts as current only when its date equals the status date; otherwise the
            // balance becomes null, the text shows "--" and the bar stays empty.
            var current = snapshot.QuotaTime.HasValue && snapshot.StatusTime.HasValue && snapshot.QuotaTime.Value.Date == snapshot.StatusTime.Value.Date;
            var balance = current ? quote?.QuotaBalance : null;
            var sufficient = current && quote?.IsQuotaSufficient == true;
            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("80,*,78"), Height = 32 };
            row.Children.Add(PanoramaUi.Text(label, FontKeys.Smaller, "Brush.TextSecondary"));
            // A sufficient quota fills the bar. Otherwise the balance is divided by a fixed
            // divisor (the smaller one for south) and clamped to 0..1. For example, a balance
            // equal to half the divisor gives 0.5, and one above the divisor gives 1.
            var bar = new FxProgressBar { Minimum = 0, Maximum = 1, Value = sufficient ? 1 : balance.HasValue ? Math.Clamp((double)balance.Value / (south ? 42_000_000_000d : 52_000_000_000d), 0, 1) : 0, Height = 6, MinWidth = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Avalonia.Thickness(8, 0) };
            bar.Bind(TemplatedControl.ForegroundProperty, new DynamicResourceExtension("Brush.IconSecondary")); Grid.SetColumn(bar, 1); row.Children.Add(bar);
            var right = PanoramaUi.Number(sufficient ? "额度充足" : Money(balance), FontKeys.Smaller); right.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(right, 2); row.Children.Add(right);
            Grid.SetRow(row, i); grid.Children.Add(row);
        }
        var note = PanoramaUi.Text(south ? "额度余额：人民币；净买入与成交额：港币。各项按披露时间展示。" : "金额单位：人民币。北向已不公布盘中净买入，额度充足以服务端披露为准。", FontKeys.Micro, "Brush.TextTertiary");
        note.TextWrapping = Avalonia.Media.TextWrapping.Wrap; note.Margin = new Avalonia.Thickness(0, 6, 0, 8); Grid.SetRow(note, 2); grid.Children.Add(note);
        var total = snapshot.Quotes.FirstOrDefault(item => item.Channel == StockConnectChannel.StockConnect);
        // Turnover is treated like the quota: it is used only when the turnover date equals the
        // status date.
        var stats = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,*"), ColumnSpacing = 8 }; var isCurrent = snapshot.TurnoverTime.HasValue && snapshot.StatusTime.HasValue && snapshot.TurnoverTime.Value.Date == snapshot.StatusTime.Value.Date; var turnover = isCurrent ? total?.Turnover : null;
        // South shows net buy stamped with AmountTime and colored by its sign. North shows
        // turnover in the neutral color.
        stats.Children.Add(Stat(south ? "南向净买入" : "北向成交额", Money(south ? total?.NetBuy : turnover), south ? snapshot.AmountTime : snapshot.TurnoverTime, south ? total?.NetBuy : null));
        // For north, the change versus the previous day needs a current turnover and a change date
        // equal to the turnover date. Otherwise it shows "--".
        var middle = south ? Stat("南向成交额", Money(turnover), snapshot.TurnoverTime) : Stat("成交额较前日", Money(isCurrent && snapshot.TurnoverChangeTime?.Date == snapshot.TurnoverTime?.Date ? total?.TurnoverChange : null), snapshot.TurnoverChangeTime);
        Grid.SetColumn(middle, 1); stats.Children.Add(middle); Grid.SetRow(stats, 4); grid.Children.Add(stats); _section.Body.Content = grid;
    }, () => { _section.Meta.Text = "读取失败"; _section.Body.Content = PanoramaUi.Empty("沪深港通资金暂不可用", Refresh); });
    /// <summary>
    /// Builds a rounded card with the label, a large semibold value and the disclosure time, or a
    /// placeholder when no time is given. The value is colored by the sign of direction only when
    /// direction is supplied.
    /// </summary>
    private static Control Stat(string label, string value, DateTimeOffset? time, decimal? direction = null)
    {
        var content = new FxStackPanel { Spacing = 1 };
        content.Children.Add(PanoramaUi.Text(label, FontKeys.Micro, "Brush.TextTertiary"));
        var number = PanoramaUi.Number(value, FontKeys.Big); number.FontWeight = FontWeight.SemiBold; number.SetForegroundKey(direction.HasValue ? PanoramaUi.Direction((double)direction.Value) : "Brush.TextPrimary");
        content.Children.Add(number); content.Children.Add(PanoramaUi.Text(time?.ToString("MM-dd HH:mm") ?? "未披露", FontKeys.Micro, "Brush.TextTertiary"));
        var surface = new FxBorder { Child = content, Padding = new(12, 9) }; surface.SetBackgroundKey("Brush.SurfaceQuaternaryTrans"); surface.SetCornerRadiusMetric(ComponentMetricKeys.RadiusMd); return surface;
    }
    /// <summary>
    /// A null amount becomes "--". Any other amount is formatted as a transaction amount through
    /// the shared field converter.
    /// </summary>
    private static string Money(decimal? amount) => amount is { } m ? FieldTextConverter.Convert(Security.BadSecurity, QuoteFields.transaction_amount, (double)m, FieldValueFormat.number, null)! : "--";
    /// <summary>
    /// Stop only cancels the pending load. Dispose releases the request itself.
    /// </summary>
    internal void Stop() => _request.Cancel();
    public void Dispose() => _request.Dispose();
}
