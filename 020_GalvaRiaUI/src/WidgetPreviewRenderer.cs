using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace GalvaRia.UI;

/// <summary>
/// Renders a widget catalogue thumbnail as Avalonia geometry (the +控件 dialog and the
/// catalogue tile). One transparent square plate that fills the slot, holding a flat figure
/// built from rectangles, circles, segments and paths. Every tone is a theme brush resource,
/// so the figure recolours with the theme.
/// </summary>
public static class WidgetPreviewRenderer
{
/// <summary>
/// The preview render style: colour mode uses the theme's up/down/data/social colours;
/// mono maps every role to the ink brush so the shape reads alone.
/// </summary>
public static WidgetPreviewStyle Style { get; set; } = WidgetPreviewStyle.Color;

// The brush resource keys per colour role (ink / up / down / data / social).
readonly struct Palette(string ink, string up, string down, string data, string social)
{
public string Ink { get; } = ink;
public string Up { get; } = up;
public string Down { get; } = down;
public string Data { get; } = data;
public string Social { get; } = social;
}

/// <summary>
/// These are resource keys, not colours. They are resolved at render time from whatever theme
/// dictionary is in scope for the plate.
/// </summary>
static readonly Palette ColorPalette = new("Brush.TextPrimary", "Brush.DataRise", "Brush.DataFall", "Brush.SurfaceBrand", "Brush.Purple6");
/// <summary>
/// Every role maps to the same key, so mono figures differ only by shape and opacity, never by hue.
/// </summary>
static readonly Palette MonoPalette = new("Brush.TextPrimary", "Brush.TextPrimary", "Brush.TextPrimary", "Brush.TextPrimary", "Brush.TextPrimary");

// ── Square plate ───────────────────────────────────────────────────────
const double Pad = 14;
const double Art = 48;            // the figure's native square art
/// <summary>
/// 14 + 48 + 14 = 76. Changing Pad or Art changes both the plate size and the art offset applied in
/// Build.
/// </summary>
const double W = Pad + Art + Pad; // 76
const double H = Pad + Art + Pad; // 76 (square)

/// <summary>Builds one preview for a catalogue entry.</summary>
public static Control Build(WidgetPreviewKind kind, bool isDisabled)
{
// Style is read once per Build call. Changing Style later does not restyle plates already built;
// only theme changes reach them, through the dynamic resource bindings.
Palette p = Style == WidgetPreviewStyle.Mono ? MonoPalette : ColorPalette;
var canvas = new Canvas { Width = W, Height = H, ClipToBounds = false, RenderTransform = new TranslateTransform(Pad, Pad) };

// Shapes are added as children in order, and later children paint over earlier ones. Each figure
// below relies on that order for its layering.
Populate(canvas, kind, p);

// A transparent plate that scales the art uniformly into the host slot.
var plate = new Viewbox
{
Stretch = Stretch.Uniform,
HorizontalAlignment = HorizontalAlignment.Stretch,
VerticalAlignment = VerticalAlignment.Stretch,
Child = canvas,
};

// Plate opacity multiplies with each shape's own opacity. A 0.4 shape on a disabled plate ends up
// at 0.4 × 0.4 = 0.16.
if (isDisabled) plate.Opacity = 0.4;
return plate;
}

// ── Dispatch ────────────────────────────────────────────────────────────
static void Populate(Canvas c, WidgetPreviewKind kind, in Palette p)
{
switch (kind)
{
case WidgetPreviewKind.Chart: BuildChart(c, p); break;          //图像
case WidgetPreviewKind.F10: BuildF10(c, p); break;      //目录页
case WidgetPreviewKind.BidAsk: BuildDepth(c, p); break;      //买卖五档
case WidgetPreviewKind.TradeHistory: BuildTrades(c, p); break;      //成交明细
case WidgetPreviewKind.BigOrder: BuildBlock(c, p); break;      //大单大量
case WidgetPreviewKind.PvDist: BuildDistribution(c, p); break;      //价格分布
case WidgetPreviewKind.TradeStats: BuildStats(c, p); break;      //成交统计
case WidgetPreviewKind.WatchQuote: BuildWatch(c, p); break;      //自选报价
case WidgetPreviewKind.News: BuildNews(c, p); break;      //快讯新闻
case WidgetPreviewKind.RelatedContract: BuildRelated(c, p); break;     //个股关联
case WidgetPreviewKind.ProductChains: BuildRelation(c, p); break;     //品种关系
case WidgetPreviewKind.Community: BuildCommunity(c, p); break;      //社区
case WidgetPreviewKind.Basis: BuildBasis(c, p); break;      //基差
case WidgetPreviewKind.QuoteList: BuildQuote(c, p); break;      //报价列表
case WidgetPreviewKind.ProfitChart: BuildProfit(c, p); break;      //策略损益
case WidgetPreviewKind.TQuote: BuildTQuote(c, p); break;      //T型报价
case WidgetPreviewKind.Candles: BuildCandle(c, p); break;      //蜡烛走势
case WidgetPreviewKind.OptionAnalysis: BuildOptionAnalysis(c, p); break; // 权利辨识
case WidgetPreviewKind.Heatmap: BuildHeatmap(c, p); break;      //板块热力
case WidgetPreviewKind.OrderEntry: BuildOrder(c, p); break;      //交易下单
case WidgetPreviewKind.Account: BuildAccount(c, p); break;      //账户资金
case WidgetPreviewKind.Funds: BuildFunds(c, p); break;      //持仓资金
case WidgetPreviewKind.Contract: BuildContract(c, p); break;      //合约设置
case WidgetPreviewKind.Position: BuildPosition(c, p); break;      //持仓托管
case WidgetPreviewKind.OrderList: BuildOrders(c, p); break;      //委托明细
case WidgetPreviewKind.Deals: BuildDeals(c, p); break;      //成交交割
// Any kind without its own case, including kinds added to the enum later, gets the generic field
// grid rather than an empty plate.
default: BuildFields(c, p); break;
}
}

/// <summary>图像 — four dimmed ink bars under an up-coloured trend line ending in a dot.</summary>
static void BuildChart(Canvas c, in Palette p)
{
// The bars are drawn before the trend line so the line paints on top of them.
Rect(c, 11, 29, 3.6, 7, p.Ink, 1.5, opacity: 0.4); Rect(c, 18.2, 25, 3.6, 11, p.Ink, 1.5, opacity: 0.4);
Rect(c, 25.4, 27, 3.6, 9, p.Ink, 1.5, opacity: 0.4); Rect(c, 32.6, 21, 3.6, 15, p.Ink, 1.5, opacity: 0.4);
// The line ends at (36, 13), the same point as the dot below. With radius 2.6, the dot is twice
// the stroke width across, so it reads as an end marker.
StrokePath(c, "M12 24 L20 20 L27 22 L36 13", p.Up, 2.6);
Circle(c, 36, 13, 2.6, p.Up);
}

/// <summary>目录页 — an outlined page with a data-coloured title band, two text lines and an up chevron.</summary>
static void BuildF10(Canvas c, in Palette p)
{
RectStroke(c, 13, 9, 22, 30, p.Ink, 2.4, 3.5);
Rect(c, 17.5, 14, 13, 3.4, p.Data, 1.7);
Rect(c, 17.5, 21, 13, 2.6, p.Ink, 1.3, opacity: 0.5);
Rect(c, 17.5, 26, 9, 2.6, p.Ink, 1.3, opacity: 0.32);
StrokePath(c, "M27.5 33.5 L30 30.5 L32.5 33.5", p.Up, 2.2);
}

/// <summary>买卖五档 — a dimmed centre line with up-coloured bid bars left and down-coloured ask bars right.</summary>
static void BuildDepth(Canvas c, in Palette p)
{
// The centre line at x 24 splits the art in half. Bid bars end at x 21 and ask bars start at x 27,
// leaving an equal 3 gap either side of the line.
Seg(c, 24, 11, 24, 37, p.Ink, 2.0, 0.55);                 // 中线
Rect(c, 9, 13.5, 12, 4, p.Up, 2);  Rect(c, 13, 21, 8, 4, p.Up, 2);   Rect(c, 6, 28.5, 15, 4, p.Up, 2);    // 买档 — bid bars left
Rect(c, 27, 13.5, 9, 4, p.Down, 2); Rect(c, 27, 21, 14, 4, p.Down, 2); Rect(c, 27, 28.5, 7, 4, p.Down, 2); // 卖档 — ask bars right
}

/// <summary>成交明细 — three print rows, each an ink bar beside an up or down chevron.</summary>
static void BuildTrades(Canvas c, in Palette p)
{
Rect(c, 11, 14.6, 17, 2.8, p.Ink, 1.4);        StrokePath(c, "M32.5 18.5 L36 13.5 L39.5 18.5", p.Up, 2.6);
Rect(c, 11, 22.6, 13, 2.8, p.Ink, 1.4);        StrokePath(c, "M32.5 21.5 L36 26.5 L39.5 21.5", p.Down, 2.6);
Rect(c, 11, 30.6, 18, 2.8, p.Ink, 1.4);        StrokePath(c, "M32.5 34.5 L36 29.5 L39.5 34.5", p.Up, 2.6);
}

/// <summary>大单大量 — two small dimmed ink bars and two tall up/down bars, each tall bar marked by a dot.</summary>
static void BuildBlock(Canvas c, in Palette p)
{
Rect(c, 11, 27, 5, 9, p.Ink, 2.2, opacity: 0.35); Rect(c, 19, 14, 6, 22, p.Up, 2.6);
Rect(c, 28, 28, 5, 8, p.Ink, 2.2, opacity: 0.35); Rect(c, 35.5, 18, 6, 18, p.Down, 2.6);
Circle(c, 22, 10.5, 1.8, p.Up); Circle(c, 38.5, 14.5, 1.8, p.Down);
}

/// <summary>价格分布 — three horizontal bars stacked like a volume profile.</summary>
static void BuildDistribution(Canvas c, in Palette p)
{
Rect(c, 11, 13.5, 22, 4.4, p.Data, 2.2);
Rect(c, 11, 21.8, 14, 4.4, p.Ink, 2.2);
Rect(c, 11, 30.1, 27, 4.4, p.Data, 2.2, opacity: 0.45);
}

/// <summary>成交统计 — a dimmed ink ring overlaid by a down arc and an up arc.</summary>
static void BuildStats(Canvas c, in Palette p)
{
Ring(c, 24, 24, 10, 5, p.Ink, opacity: 0.45);
// Both arcs use radius 10, matching the ring, and the second arc starts at (31.1, 31), where the
// first one ends. The joined arcs therefore trace the ring from the top clockwise.
StrokePath(c, "M24 14 a10 10 0 0 1 7.1 17", p.Down, 5);
// Relative end (-12, 1.3) lands at (19.1, 32.3), still roughly on the ring, leaving the rest of
// the dimmed ring uncovered.
StrokePath(c, "M31.1 31 a10 10 0 0 1 -12 1.3", p.Up, 5);
}

/// <summary>自选报价 — a star with a dimmed data-coloured fill and an ink outline, centred.</summary>
static void BuildWatch(Canvas c, in Palette p)
{
// The star is centred on x 24, half of the 48 art width. Its top point sits at y 10.
FillPath(c, "M24 10 L27.17 18.63 L36.36 18.98 L29.13 24.67 L31.64 33.52 L24 28.4 L16.36 33.52 L18.87 24.67 L11.64 18.98 L20.83 18.63 Z", p.Data, opacity: 0.4);
// This is the same path data as the fill above, so the outline matches it exactly. The fill is
// drawn first so the outline stays on top; editing one string without the other misaligns them.
StrokePath(c, "M24 10 L27.17 18.63 L36.36 18.98 L29.13 24.67 L31.64 33.52 L24 28.4 L16.36 33.52 L18.87 24.67 L11.64 18.98 L20.83 18.63 Z", p.Ink, 2.0);
}

/// <summary>Fallback — a 2×2 grid of ink and data-coloured cells, for kinds without their own figure.</summary>
static void BuildFields(Canvas c, in Palette p)
{
// This 2×2 grid is also the output for every kind matched by the default case.
Rect(c, 11, 12, 12, 10, p.Ink, 3);    Rect(c, 25,12, 12, 10, p.Data, 3);
Rect(c, 11, 26, 12, 10, p.Data, 3, opacity: 0.45); Rect(c, 25, 26, 12, 10, p.Ink, 3);
}

/// <summary>快讯新闻 — an outlined page with a small data-coloured image panel beside text lines.</summary>
static void BuildNews(Canvas c, in Palette p)
{
RectStroke(c, 11, 11, 26, 26, p.Ink, 2.4, 3.5);
Rect(c, 15, 15, 8, 7, p.Data, 1.5, opacity: 0.5);
Rect(c, 25.5, 15.5, 7.5, 2.4, p.Ink, 1.2, opacity: 0.5);
Rect(c, 25.5, 19.6, 7.5, 2.4, p.Ink, 1.2, opacity: 0.32);
Rect(c, 15, 26, 18, 2.6, p.Ink, 1.3, opacity: 0.5);
Rect(c, 15, 31, 13, 2.6, p.Ink, 1.3, opacity: 0.3);
}

/// <summary>个股关联 — a data-coloured title band over three rows, each with an up or down chevron.</summary>
static void BuildRelated(Canvas c, in Palette p)
{
Rect(c, 10, 12, 28, 4.5, p.Data, 2.25, opacity: 0.5);
Rect(c, 10, 20.5, 13, 3.4, p.Ink, 1.7, opacity: 0.5); StrokePath(c, "M30 23 L32.5 20 L35 23", p.Up, 2.2);
Rect(c, 10, 28, 16, 3.4, p.Ink, 1.7, opacity: 0.35); StrokePath(c, "M30 28.5 L32.5 31.5 L35 28.5", p.Down, 2.2);
Rect(c, 10, 35.5, 11, 3.4, p.Ink, 1.7, opacity: 0.25); StrokePath(c, "M30 38 L32.5 35 L35 38", p.Up, 2.2);
}

/// <summary>品种关系 — a data-coloured hub with ink spokes to four dimmed outer nodes.</summary>
static void BuildRelation(Canvas c, in Palette p)
{
StrokePath(c, "M24 24 L13 14 M24 24 L36 14 M24 24 L14 35 M24 24 L35 34", p.Ink, 2.2);
// The spokes above end at these node centres, so moving a node means changing the matching spoke
// endpoint too.
Circle(c, 13, 14, 3.4, p.Data, opacity: 0.4);   // outer node
Circle(c, 36, 14, 3.4, p.Data, opacity: 0.4);   // outer node
Circle(c, 14, 35, 3.4, p.Data, opacity: 0.4);   // outer node
Circle(c, 35, 34, 3.4, p.Data, opacity: 0.4);   // outer node
// The hub is added after the spokes, so it covers their shared start point at (24, 24).
Circle(c, 24, 24, 5.6, p.Data);                // 中节点 — hub at full opacity
}

/// <summary>社区 — a chat-bubble pair: a social-coloured bubble behind and a half-transparent ink bubble over it.</summary>
static void BuildCommunity(Canvas c, in Palette p)
{
FillPath(c, "M10 12 h17 a3.4 3.4 0 0 1 3.4 3.4 v6.6 a3.4 3.4 0 0 1 -3.4 3.4 h-8.5 l-5.5 4.2 v-4.2 h-2.6 a3.4 3.4 0 0 1 -3.4 -3.4 v-6.6 a3.4 3.4 0 0 1 3.4 -3.4 z", p.Social);   // 对话气泡 — back bubble
// The half opacity lets the back bubble show through where the two overlap.
FillPath(c, "M26 24 h10 a3 3 0 0 1 3 3 v5 a3 3 0 0 1 -3 3 h-2 v3.4 l-4.4 -3.4 h-3.6 a3 3 0 0 1 -3 -3 v-5 a3 3 0 0 1 3 -3 z", p.Ink, 0.5);   // front bubble
}

/// <summary>基差 — an up curve and a down curve diverging from a common ink origin.</summary>
static void BuildBasis(Canvas c, in Palette p)
{
StrokePath(c, "M10 26 C18 24 22 18 38 13", p.Up, 2.6);
StrokePath(c, "M10 26 C18 28 22 34 38 33", p.Down, 2.6);
// Both curves start at (10, 26). The dot is added after them so it sits on top of their joint.
Circle(c, 10, 26, 2.4, p.Ink);                              // common left origin
}

/// <summary>报价列表 — three price rows, the lead row data-coloured and the rest fading ink.</summary>
static void BuildQuote(Canvas c, in Palette p)
{
Rect(c, 11, 13, 26, 6, p.Data, 3);
Rect(c, 11, 21, 26, 6, p.Ink, 3, opacity: 0.55);
Rect(c, 11, 29, 18, 6, p.Ink, 3, opacity: 0.28);
}

/// <summary>策略损益 — a loss segment under the axis, then a profit segment rising above it.</summary>
static void BuildProfit(Canvas c, in Palette p)
{
// The axis is drawn first so the loss and profit strokes cover it where they cross.
Seg(c, 9, 27, 39, 27, p.Ink, 2.0, 0.4);                       // axis
StrokePath(c, "M11 33 L24 33", p.Down, 2.6);                 // loss segment under the axis
StrokePath(c, "M24 33 L37 14", p.Up, 2.6);                 // profit segment rising above the axis
// The vertex dot at (24, 33) is added last, so it sits over the joint shared by both segments.
Circle(c, 24, 33, 2.4, p.Ink);                              // vertex
}

/// <summary>T型报价 — a T of dimmed ink lines with two up bars left and two down bars right.</summary>
static void BuildTQuote(Canvas c, in Palette p)
{
Seg(c, 10, 14, 38, 14, p.Ink, 2.4, opacity: 0.55);            // top horizontal bar
// The vertical column hangs from the top bar at x 24, the art centre. The left and right bars sit
// symmetric about it, at 11..20 and 28..37.
Seg(c, 24, 14, 24, 37, p.Ink, 2.4, opacity: 0.55);            // vertical column
Rect(c, 11, 20, 9, 3.6, p.Up, 1.8, opacity: 0.9);            // left-top
Rect(c, 11, 27, 9, 3.6, p.Up, 1.8, opacity: 0.5);            // left-bottom
Rect(c, 28, 20, 9, 3.6, p.Down, 1.8, opacity: 0.9);          // right-top
Rect(c, 28, 27, 9, 3.6, p.Down, 1.8, opacity: 0.5);          // right-bottom
}

/// <summary>蜡烛走势 — a down candle and an up candle, each with its wick.</summary>
static void BuildCandle(Canvas c, in Palette p)
{
// Each wick is drawn before its body so the body covers its middle and only the ends show.
Seg(c, 18.5, 9, 18.5, 39, p.Down, 2.4);                       // down wick
Rect(c, 13.5, 15, 10, 18, p.Down, 3);                         // down body
Seg(c, 31.5, 13, 31.5, 37, p.Up, 2.4);                       // up wick
Rect(c, 26.5, 19, 10, 13, p.Up, 3);                           // up body
}

/// <summary>权利辨识 — dimmed axes with a data-coloured payoff curve and three marker dots.</summary>
static void BuildOptionAnalysis(Canvas c, in Palette p)
{
// The x axis and y axis meet at (10, 38). The fainter vertical at x 24 marks the middle of the
// payoff curve below, whose lowest point is (24, 30).
Seg(c, 10, 38, 39, 38, p.Ink, 2.0, 0.4); Seg(c, 10, 11, 10, 38, p.Ink, 2.0, 0.4); Seg(c, 24, 12, 24, 36, p.Ink, 1.8, 0.3);
StrokePath(c, "M12 16 C17 23 19.5 30 24 30 C29 30 32 22 37 15", p.Data, 2.6);
// The middle dot reuses the curve's turning point (24, 30), so the curve and the dot must be moved
// together.
Circle(c, 14.5, 19.5, 2.4, p.Up); Circle(c, 24, 30, 2.4, p.Data); Circle(c, 35, 18, 2.4, p.Down);
}

/// <summary>板块热力 — a dimmed ink frame around up, down and data-coloured chips.</summary>
static void BuildHeatmap(Canvas c, in Palette p)
{
// The frame is added first so the chips paint over its edge where they touch.
RectStroke(c, 9, 10, 30, 28, p.Ink, 2.0, 3.0, opacity: 0.55);   // frame behind the chip grid
Rect(c, 12, 13, 14, 13, p.Up, 2.0, opacity: 0.85);
Rect(c, 28, 13,  8,  8, p.Down, 2.0, opacity: 0.85);
Rect(c, 28, 23,  8, 12, p.Up, 2.0, opacity: 0.5);
Rect(c, 12, 28,  8,  7, p.Down, 2.0, opacity: 0.55);
Rect(c, 22, 28,  4,  7, p.Data, 2.0, opacity: 0.65);
}

/// <summary>交易下单 — two dimmed ink bands over faint buy/sell panels with an up and a down chevron.</summary>
static void BuildOrder(Canvas c, in Palette p)
{
Rect(c, 10, 11, 28, 3.4, p.Ink, 1.7, opacity: 0.45);     // header band
Rect(c, 10, 16.5, 20, 3.4, p.Ink, 1.7, opacity: 0.3);    // second band, lighter
// At 0.16 the panels only tint the area; the chevrons drawn after them carry the full colour.
Rect(c, 10, 21.5, 13, 14, p.Up, 3.5, opacity: 0.16);                       // buy panel, faint
StrokePath(c, "M13.5 29 L16.5 25.5 L19.5 29", p.Up, 2.4);                // buy ↑ chevron
Rect(c, 25, 21.5, 13, 14, p.Down, 3.5, opacity: 0.16);                       // sell panel, faint
StrokePath(c, "M28.5 27 L31.5 30.5 L34.5 27", p.Down, 2.4);                // sell ↓ chevron
}

/// <summary>账户资金 — an outlined account panel with ink bands and an up chevron.</summary>
static void BuildAccount(Canvas c, in Palette p)
{
RectStroke(c, 10, 11, 28, 26, p.Ink, 2.2, 4, opacity: 0.6);      // the account panel
Rect(c, 15, 17, 14, 4.5, p.Ink, 2.25, opacity: 0.7);              // account number band
StrokePath(c, "M31 20.5 L33 17.5 L35 20.5", p.Up, 2);            // up chevron
Rect(c, 15, 26, 18, 3, p.Ink, 1.5, opacity: 0.35);               // balance lines graded
Rect(c, 15, 31, 12, 3, p.Ink, 1.5, opacity: 0.25);
}

/// <summary>持仓资金 — a light ink shell holding up, down and data-coloured segments, with a line below.</summary>
static void BuildFunds(Canvas c, in Palette p)
{
// The shell is drawn first and much fainter, so the coloured segments read as sitting inside it.
Rect(c, 9, 19, 30, 9, p.Ink, 4.5, opacity: 0.12);     // the shell, light ink panel
Rect(c, 9, 20, 13, 8, p.Up, 3, opacity: 1.0);
Rect(c, 23.5, 20, 9, 8, p.Down, 3, opacity: 1.0);
Rect(c, 34, 20, 5, 8, p.Data, 2.5, opacity: 0.55);
Rect(c, 9, 32.5, 20, 3, p.Ink, 1.5, opacity: 0.3);
}

/// <summary>合约设置 — an outlined card with three ink bands and a down-coloured check mark.</summary>
static void BuildContract(Canvas c, in Palette p)
{
RectStroke(c, 12, 9, 24, 30, p.Ink, 2.4, 3, opacity: 1.0); // card
Rect(c, 16, 15, 16, 2.8, p.Ink, 1.4, opacity: 0.5);          // header band
Rect(c, 16, 20.5, 16, 2.8, p.Ink, 1.4, opacity: 0.35);
Rect(c, 16, 26, 10, 2.8, p.Ink, 1.4, opacity: 0.30);
StrokePath(c, "M26 31 L29 34 L35 27", p.Down, 2.6);         // check mark
}

/// <summary>持仓托管 — a head arc over a framed panel with a divider and an up-coloured value.</summary>
static void BuildPosition(Canvas c, in Palette p)
{
StrokePath(c, "M19 14.5 a5 5 0 0 1 10 0", p.Ink, 2.4);             // head arc
RectStroke(c, 10, 17, 28, 19, p.Ink, 2.4, 3.5, opacity: 1.0);          // frame
Rect(c, 21, 24.5, 6, 4, p.Up, 1.5);                          // value
// The divider is added after the frame, so it paints over the frame's side strokes at y 22.5.
Seg(c, 10, 22.5, 38, 22.5, p.Ink, 2.0, opacity: 0.4);               // divider
}

/// <summary>委托明细 — three order records, each a coloured dot beside a fading ink band.</summary>
static void BuildOrders(Canvas c, in Palette p)
{
Circle(c, 13, 15.5, 2.4, p.Up);
Rect(c, 19, 14, 19, 3.4, p.Ink, 1.7, opacity: 0.5);
Circle(c, 13, 24, 2.4, p.Down);
Rect(c, 19, 22.3, 19, 3.4, p.Ink, 1.7, opacity: 0.4);
Circle(c, 13, 32.5, 2.4, p.Data);
Rect(c, 19, 30.8, 14, 3.4, p.Ink, 1.7, opacity: 0.3);
}

/// <summary>成交交割 — three records, each a fading ink band with a down-coloured check mark.</summary>
static void BuildDeals(Canvas c, in Palette p)
{
Rect(c, 10, 14, 16, 3.4, p.Ink, 1.7, opacity: 0.5);         // band dim
StrokePath(c, "M30 16 L32.5 18.5 L37 13.5", p.Down, 2.4);   // ✓ full
Rect(c, 10, 22.3, 16, 3.4, p.Ink, 1.7, opacity: 0.4);       // band dim
StrokePath(c, "M30 24.3 L32.5 26.8 L37 21.8", p.Down, 2.4);     // ✓ full
Rect(c, 10, 30.6, 12, 3.4, p.Ink, 1.7, opacity: 0.3);         // band dim
StrokePath(c, "M30 32.6 L32.5 35.1 L37 30.1", p.Down, 2.4);   // ✓ full
}

// ── Geometry helpers ──────────────────────────────────────────────────
static void Rect(Canvas c, double x, double y, double w, double h, string key, double radius, double opacity = 1)
{
// Colour comes from the resource key via a DynamicResource binding, so a theme flip recolours the figure.
var rect = new Avalonia.Controls.Shapes.Rectangle { Width = w, Height = h, RadiusX = radius, RadiusY = radius, Opacity = opacity };
// A DynamicResource binding re-resolves the key when resources change, so a theme switch recolours
// existing shapes without a rebuild.
rect.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension(key));
Avalonia.Controls.Canvas.SetLeft(rect, x); Avalonia.Controls.Canvas.SetTop(rect, y); c.Children.Add(rect);
}

/// <summary>Same as <see cref="Rect"/> but stroked, not filled.</summary>
static void RectStroke(Canvas c, double x, double y, double w, double h, string strokeKey, double thickness, double radius, double opacity = 1)
{
var rect = new Avalonia.Controls.Shapes.Rectangle { Width = w, Height = h, RadiusX = radius, RadiusY = radius, StrokeThickness = thickness, Opacity = opacity };
rect.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension(strokeKey));
Avalonia.Controls.Canvas.SetLeft(rect, x); Avalonia.Controls.Canvas.SetTop(rect, y); c.Children.Add(rect);
}

static void Circle(Canvas c, double cx, double cy, double r, string key, double opacity = 1)
{
// Ellipse is sized by its bounding box, so the diameter is r * 2 and the left/top edge is offset
// by r from the centre. For example, r 2.6 at (36, 13) gives a 5.2 box at (33.4, 10.4).
var circle = new Avalonia.Controls.Shapes.Ellipse { Width = r * 2, Height = r * 2, Opacity = opacity };
circle.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension(key));
Avalonia.Controls.Canvas.SetLeft(circle, cx - r); Avalonia.Controls.Canvas.SetTop(circle, cy - r); c.Children.Add(circle);
}

/// <summary>Same as <see cref="Circle"/> but stroked, not filled.</summary>
static void Ring(Canvas c, double cx, double cy, double r, double thickness, string key, double opacity = 1)
{
// The stroke is laid along the ellipse sized by r. Thickness therefore sets the band width around
// that radius, not an extra offset.
var circle = new Avalonia.Controls.Shapes.Ellipse { Width = r * 2, Height = r * 2, StrokeThickness = thickness, Opacity = opacity };
circle.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension(key));
Avalonia.Controls.Canvas.SetLeft(circle, cx - r); Avalonia.Controls.Canvas.SetTop(circle, cy - r); c.Children.Add(circle);
}

/// <summary>A stroked segment (Line) with round caps.</summary>
static void Seg(Canvas c, double x1, double y1, double x2, double y2, string key, double thickness, double opacity = 1)
{
// Line uses its start and end points directly in canvas coordinates, so it needs no SetLeft or
// SetTop, unlike the rectangle and ellipse helpers.
var line = new Avalonia.Controls.Shapes.Line
{
StartPoint = new Point(x1, y1), EndPoint = new Point(x2, y2),
StrokeThickness = thickness, StrokeLineCap = PenLineCap.Round, Opacity = opacity,
};
line.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension(key));
c.Children.Add(line);
}

/// <summary>Fills a Geometry path parsed from SVG-style path data.</summary>
static void FillPath(Canvas c, string data, string key, double opacity = 1)
{
// Geometry.Parse throws on malformed path data, so a bad string fails the whole Build call for
// that kind. Path coordinates are absolute canvas coordinates, just as with Line.
var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), Opacity = opacity };
path.Bind(Avalonia.Controls.Shapes.Shape.FillProperty, new DynamicResourceExtension(key));
c.Children.Add(path);
}

/// <summary>Strokes a parsed Geometry path with round caps and joins.</summary>
static void StrokePath(Canvas c, string data, string key, double thickness, double opacity = 1)
{
// Round caps and joins keep chevrons and check marks from showing sharp miter spikes at their
// corners when scaled up.
var path = new Avalonia.Controls.Shapes.Path { Data = Geometry.Parse(data), StrokeThickness = thickness, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Opacity = opacity };
path.Bind(Avalonia.Controls.Shapes.Shape.StrokeProperty, new DynamicResourceExtension(key));
c.Children.Add(path);
}
}
