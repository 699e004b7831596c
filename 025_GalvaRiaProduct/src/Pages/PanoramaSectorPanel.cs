/*
 * Shows one ranked panel of market sectors, either the biggest gainers or the biggest losers, as a
 * grid of clickable cards, and holds the shared control builders for the panorama pages.
 * PanoramaSectorPanel keeps the chosen date, grouping, sort and width mode. Refresh must set a
 * date before any load starts. Each change of the date, grouping or sort reloads the list through
 * PanoramaRequest, stores the result in _sectors and rebuilds the cards. PanoramaUi supplies the
 * text, number, button, clickable-surface and placeholder builders that the cards use.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Media;
using System.Linq;
using Avalonia.Input;
using Avalonia.Interactivity;
using GalvaRia.Interface.Quote;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Product.Shell;

namespace GalvaRia.Product.Pages;

internal sealed class PanoramaSectorPanel : UserControl, IDisposable
{
    /// <summary>
    /// Picks the variant for the whole panel: the title, the sort labels, and the direction flag
    /// passed to the data source.
    /// </summary>
    private readonly bool _rising;
    private readonly Func<IQuoteDataCore> _quotes;
    private readonly Action<Security, string, IReadOnlyList<Security>> _open;
    private readonly PanoramaSection _section;
    private readonly PanoramaChoices _group, _sort;
    /// <summary>
    /// Runs one load at a time and can cancel it; Stop and Dispose both go through it.
    /// </summary>
    private readonly PanoramaRequest _request;
    /// <summary>
    /// Stays default until the first Refresh, and Reload does nothing until then.
    /// </summary>
    private DateTime _date;
    private bool _narrow;
    /// <summary>
    /// The last loaded ranking; card clicks also read it to build the list of securities to browse.
    /// </summary>
    private IReadOnlyList<PanoramaSector> _sectors = [];

    internal PanoramaSectorPanel(bool rising, Func<bool> active,
        Func<IQuoteDataCore> quotes, Action<Security, string, IReadOnlyList<Security>> open, Action<string> navigate)
    {
        _rising = rising;
        _quotes = quotes;
        _open = open;
        _request = new PanoramaRequest(active);
        _section = new PanoramaSection(rising ? "领涨板块" : "领跌板块");
        // Both choice controls take their name from the section title plus a suffix. The grouping
        // starts on its first option and the sort starts on the signed percent-change option.
        _group = new PanoramaChoices(_section.Title.Text + "分组", ["综合", "行业", "概念", "地域"],
            "综合");
        var signed = rising ? "涨幅" : "跌幅";
        _sort = new PanoramaChoices(_section.Title.Text + "排序", [signed, rising ? "主力净流入" : "主力净流出"], signed);
        // Any change to the grouping or sort reloads at once with the current date.
        _group.Changed += _ => Reload();
        _sort.Changed += _ => Reload();
        _section.Actions.Children.Add(_group); _section.Actions.Children.Add(_sort);
        // The all-sectors button passes the grouping selected at click time, not at build time.
        _section.Actions.Children.Add(PanoramaUi.Button("全部板块 ›", () => navigate(_group.Selected)));
        _section.Body.Content = PanoramaUi.Empty("正在读取板块排行…");
        Content = _section;
    }

    internal void SetNarrow(bool narrow)
    {
        if (_narrow == narrow)
            return;
        _narrow = narrow;
        _section.SetStackedHeader(narrow);
        // The grid is rebuilt only when there is data, so a loading or failure placeholder is left
        // as it is.
        if (_sectors.Count > 0)
            RenderCards();
    }

    internal void Refresh(DateTime date)
    {
        _date = date;
        Reload();
    }

    internal void Stop() => _request.Cancel();

    private void Reload()
    {
        if (_date == default)
            return;
        // The first callback loads the data and the second one swaps the body to a failure message
        // with a retry button that calls Reload again.
        _request.Start(async token =>
        {
            // The fourth argument is true when the sort is the main-capital-flow option rather
            // than percent change. If no quote service is connected, an InvalidOperationException
            // is thrown inside the load.
            var values = await PanoramaMarketSource.SectorsAsync(
                _quotes()
                ?? throw new InvalidOperationException("行情服务未连接"), _group.Selected, _rising,
                _sort.Selected != (_rising ? "涨幅" : "跌幅"), _date, token);
            // Checked after the await so that a cancelled or replaced load does not overwrite
            // newer results.
            if (token.IsCancellationRequested)
                return;
            _sectors = values;
            // The section header shows the loaded date as month-day.
            _section.Meta.Text = _date.ToString("MM-dd");
            RenderCards();
        }, () =>
        {
            _sectors = [];
            _section.Meta.Text = "读取失败";
            _section.Body.Content = PanoramaUi.Empty("板块排行暂不可用", Reload);
        });
    }

    private void RenderCards()
    {
        // A successful load with no sectors shows a "no data" placeholder instead of an empty
        // grid.
        if (_sectors.Count == 0)
        {
            _section.Body.Content = PanoramaUi.Empty("暂无该口径的板块排行");
            return;
        }
        // Narrow mode uses 2 equal star columns and wide mode uses 4.
        var columns = _narrow ? 2 : 4;
        var grid = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions(string.Join(",", Enumerable.Repeat("*", columns))),
            Margin = new Thickness(12, 0, 12, 12)
        };
        grid.SetGridSpacingMetric(ComponentMetricKeys.GapSm, ComponentMetricKeys.GapSm);
        // Row count is the ceiling of count over columns. For example, 5 sectors in 4 columns
        // gives (5+3)/4 = 2 rows, and index 4 lands in row 1, column 0.
        grid.RowDefinitions = new RowDefinitions(string.Join(",",
            Enumerable.Repeat("Auto", (_sectors.Count + columns - 1) / columns)));
        for (var index = 0; index < _sectors.Count; index++)
        {
            var card = Card(_sectors[index]);
            Grid.SetColumn(card, index % columns);
            Grid.SetRow(card, index / columns);
            grid.Children.Add(card);
        }
        _section.Body.Content = grid;
    }

    private Control Card(PanoramaSector sector)
    {
        var body = new FxStackPanel();
        var titleRow = new FxGrid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"),
            ColumnSpacing = 6
        };
        titleRow.Children.Add(PanoramaUi.Text(sector.Name, null, null, true));
        var kind = PanoramaUi.Text(sector.Kind, FontKeys.Micro, "Brush.TextTertiary");
        Grid.SetColumn(kind, 1);
        titleRow.Children.Add(kind);
        var percent = PanoramaUi.Number(PanoramaUi.Percent(sector.Percent), null);
        percent.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
        percent.FontWeight = FontWeight.SemiBold;
        percent.SetForegroundKey(PanoramaUi.Direction(sector.Percent));
        Grid.SetColumn(percent, 2);
        titleRow.Children.Add(percent);
        // The click handler reads _sectors when it is clicked, so it opens this sector with the
        // securities of the current whole ranking as the list to browse.
        var titleSurface = PanoramaUi.ActionSurface(titleRow, sector.Name + "板块",
            () => _open(sector.Security, sector.Name, _sectors.Select(item => item.Security).ToArray()),
            out _);
        titleSurface.Height = 18;
        body.Children.Add(titleSurface);
        var breadth = new FxGrid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Height = 14, Margin = new Thickness(0, 6, 0, 6) };
        // A missing up or down count shows as "--" rather than a number.
        var up = PanoramaUi.Number((sector.Up?.ToString("0") ?? "--") + " 涨", FontKeys.Micro);
        up.SetForegroundKey("Brush.DataRise");
        breadth.Children.Add(up);
        var down = PanoramaUi.Number((sector.Down?.ToString("0") ?? "--") + " 跌", FontKeys.Micro);
        down.SetForegroundKey("Brush.DataFall");
        Grid.SetColumn(down, 2);
        breadth.Children.Add(down);
        // 涨跌条：按上涨与下跌家数的占比分成两段。
        var proportion = new FxGrid
        {
            Height = 4,
            Margin = new Thickness(6, 0),
            ColumnSpacing = 2,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            ClipToBounds = true
        };
        // If either count is null the sum is null and the comparison is false, so the bar stays
        // empty. It also stays empty when both counts are zero, which avoids two zero-weight
        // columns.
        var total = sector.Up + sector.Down;
        if (total > 0)
        {
            // The counts are used directly as star weights. For example, 30 up and 10 down gives a
            // 3:1 split of the bar width.
            proportion.ColumnDefinitions.Add(
                new ColumnDefinition(new GridLength(sector.Up!.Value, GridUnitType.Star)));
            proportion.ColumnDefinitions.Add(
                new ColumnDefinition(new GridLength(sector.Down!.Value, GridUnitType.Star)));
            var risen = new FxBorder();
            risen.SetBackgroundKey("Brush.DataRise");
            var fallen = new FxBorder();
            fallen.SetBackgroundKey("Brush.DataFall");
            Grid.SetColumn(fallen, 1);
            proportion.Children.Add(risen);
            proportion.Children.Add(fallen);
        }
        Grid.SetColumn(proportion, 1);
        breadth.Children.Add(proportion);
        body.Children.Add(breadth);
        if (sector.Leaders.Count == 0)
            body.Children.Add(PanoramaUi.Text("暂无成分股行情", FontKeys.Smaller, "Brush.TextTertiary"));
        for (var index = 0; index < sector.Leaders.Count; index++)
        {
            var leader = sector.Leaders[index];
            var row = new FxGrid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            row.SetColumnSpacingMetric(ComponentMetricKeys.GapXs);
            row.Children.Add(PanoramaUi.Text(leader.Name, FontKeys.Smaller, "Brush.TextSecondary"));
            var value = PanoramaUi.Number(PanoramaUi.Percent(leader.Percent), FontKeys.Smaller);
            value.SetForegroundKey(PanoramaUi.Direction(leader.Percent));
            Grid.SetColumn(value, 1);
            row.Children.Add(value);
            var leaderSurface = PanoramaUi.ActionSurface(row,
                leader.Name + " " + PanoramaUi.Percent(leader.Percent),
                () => _open(leader.Security, sector.Name + "成分股", sector.Leaders.Select(item => item.Security).ToArray()),
                out _);
            leaderSurface.Height = 24;
            // 第一支成分股不画上边线；其余成分股依次与上方分隔。
            var leaderBorder = new FxBorder
            {
                Child = leaderSurface,
                BorderThickness = new Thickness(0, index == 0 ? 0 : 1, 0, 0)
            };
            leaderBorder.SetBorderBrushKey("Brush.Divider04");
            body.Children.Add(leaderBorder);
        }
        var card = new FxBorder
        {
            Child = body, Padding = new Thickness(12, 10, 12, 6)
        };
        card.SetBackgroundKey("Brush.SurfaceQuaternaryTrans");
        // The corner radius is evaluated from the medium radius metric inside a theme-token
        // binding rather than set once.
        card.BindThemeTokens(() => card.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusMd.EvaluateMetricExpression()));
        return card;
    }

    public void Dispose() => _request.Dispose();
}

internal static class PanoramaUi
{
    /// <summary>
    /// Stacks a ghost button under the given content in one grid cell. The button is also returned
    /// through the out parameter so callers can style it, for example with ActionBorder.
    /// </summary>
    internal static FxGrid ActionSurface(Control content, string name, Action action, out FxButton button)
    {
        button = new FxButton { Variant = GalvaRiaButtonVariant.Ghost, MinWidth = 0, MinHeight = 0, Padding = new Thickness(0), BorderThickness = new Thickness(0), UseHoverOverlay = true };
        // Binding brushes by resource key lets the normal, hover and pressed backgrounds follow
        // theme changes.
        button.Bind(FxButton.NormalBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Transparent"));
        button.Bind(FxButton.HoverBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.HoverSurface"));
        button.Bind(FxButton.PressedBackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Brush.Interactive.PressedSurface"));
        var surface = button;
        surface.BindThemeTokens(() => surface.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusSm.EvaluateMetricExpression()));
        AutomationProperties.SetName(button, name);

        button.Click += (_, _) => action();
        // The content is added after the button, so it draws on top. Turning off its hit testing
        // lets pointer input reach the button underneath, which then handles hover, press and
        // click.
        content.IsHitTestVisible = false;
        var overlay = new FxGrid();
        overlay.Children.Add(button);
        overlay.Children.Add(content);
        return overlay;
    }

    /// <summary>
    /// Binds the same brush key to all three states so the border colour does not change on hover
    /// or press.
    /// </summary>
    internal static void ActionBorder(FxButton button, string key)
    {
        button.Bind(FxButton.NormalBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
        button.Bind(FxButton.HoverBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
        button.Bind(FxButton.PressedBorderBrushProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension(key));
    }

    /// <summary>
    /// Defaults to the small font and the primary text brush. Long text is trimmed with an ellipsis
    /// instead of wrapping.
    /// </summary>
    internal static FxTextBlock Text(string text, string? font = null, string? brush = null,
        bool bold = false)
    {
        var block = new FxTextBlock
        {
            Text = text, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        block.SetFontSizeKey(font ?? FontKeys.Small);
        block.SetForegroundKey(brush ?? "Brush.TextPrimary");
        FollowLineHeight(block);
        return block;
    }

    /// <summary>
    /// Like Text but builds an FxNumberTextBlock, always uses the primary brush, and has no bold
    /// option; callers recolour it afterwards.
    /// </summary>
    internal static FxTextBlock Number(string text, string? font = null)
    {
        var block = new FxNumberTextBlock
        {
            Text = text,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis
        };
        block.SetFontSizeKey(font ?? FontKeys.Small);
        block.SetForegroundKey("Brush.TextPrimary");
        FollowLineHeight(block);
        return block;
    }

    /// <summary>
    /// Keeps the line height 4 units above the font size, for example 12 → 16. The handler
    /// reapplies this whenever FontSizeProperty changes later.
    /// </summary>
    private static void FollowLineHeight(FxTextBlock block)
    {
        block.LineHeight = block.FontSize + 4;
        block.PropertyChanged += (_, change) =>
        {
            if (change.Property == TextBlock.FontSizeProperty)
                block.LineHeight = block.FontSize + 4;
        };
    }

    /// <summary>按片段设置带颜色的简述文本，并同步无障碍名称与提示。</summary>
    internal static void SetBrief(FxTextBlock block, params (string Text, string? Brush)[] parts)
    {
        // The accessible name and tooltip use the full joined text. Empty parts add nothing there
        // and are skipped as runs.
        var brief = string.Concat(parts.Select(part => part.Text));
        var inlines = new InlineCollection();
        foreach (var part in parts)
        {
            if (part.Text.Length == 0)
                continue;
            var run = new Run(part.Text);
            if (part.Brush is not null)
                run.SetForegroundKey(part.Brush);
            inlines.Add(run);
        }
        // Text is cleared before the inlines are assigned so the block shows only the coloured
        // runs.
        block.Text = null;
        block.Inlines = inlines;
        AutomationProperties.SetName(block, brief);
        ToolTip.SetTip(block, brief);
    }

    internal static void AskLumi(FxTextBlock block, string market)
    {
        // Does nothing unless the block sits in an AiShellWindow.
        if (TopLevel.GetTopLevel(block) is not AiShellWindow lumi) return;
        // The draft is the market name plus a fixed heading, a newline, and the text of the
        // block's runs. With no inlines the draft is null.
        var question = block.Inlines is { Count: > 0 } inlines
            ? market + "盘面速览\n" + string.Concat(inlines.OfType<Run>().Select(run => run.Text))
            : null;
        lumi.OpenCopilotForDraft(question);
    }

    internal static FxButton Button(string text, Action action)
    {
        var button = new FxButton { Content = text, Variant = GalvaRiaButtonVariant.Ghost, Height = 24, MinHeight = 24, MinWidth = 0, Padding = new Thickness(8, 0) };
        button.SetFontSizeKey(FontKeys.Smaller);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Builds a 20×20 ghost button with a 16-unit icon. The name serves as both the accessible name
    /// and the tooltip.
    /// </summary>
    internal static FxButton Icon(string key, string name, Action action)
    {
        var button = new FxButton { Variant = GalvaRiaButtonVariant.Ghost, IconKey = key, IconSize = 16, Width = 20, MinWidth = 20, Height = 20, MinHeight = 20, Padding = new Thickness(0), BorderThickness = new Thickness(0) };
        button.BindThemeTokens(() => button.CornerRadius = new Avalonia.CornerRadius(ComponentMetricKeys.RadiusXs.EvaluateMetricExpression()));
        AutomationProperties.SetName(button, name);
        ToolTip.SetTip(button, name);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Null and zero both map to the secondary text brush.
    /// </summary>
    internal static string Direction(double? value) => value switch
    {
        > 0 => "Brush.DataRise",
        < 0 => "Brush.DataFall",
        _ => "Brush.TextSecondary"
    };
    /// <summary>
    /// Uses invariant culture with an explicit sign, for example 1.234 → "+1.23%", -0.5 → "-0.50%",
    /// 0 → "0.00%", and null → "--".
    /// </summary>
    internal static string Percent(double? value) => value is double number
        ? number.ToString("+0.00;-0.00;0.00", System.Globalization.CultureInfo.InvariantCulture) + "%" : "--";
    internal static FxBorder Empty(string text) => new()
    {
        Child = Text(text, FontKeys.Smaller, "Brush.TextTertiary"), Padding = new Thickness(12),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch
    };

    /// <summary>
    /// Same muted message as the other Empty, with a left-aligned retry button below it that runs
    /// the given action.
    /// </summary>
    internal static FxBorder Empty(string text, Action retry)
    {
        var body = new FxStackPanel { Spacing = 8 };
        body.Children.Add(Text(text, FontKeys.Smaller, "Brush.TextTertiary"));
        var button = Button("重试", retry);
        button.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        body.Children.Add(button);
        return new FxBorder { Child = body, Padding = new Thickness(12) };
    }
}
