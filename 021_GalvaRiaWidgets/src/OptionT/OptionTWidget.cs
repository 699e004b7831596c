/*
 * Filter enums for the option list. OptionTopFilter names one measure to filter by, and
 * OptionMoneynessFilter keeps all options or only one side of the money.
 */
using Avalonia.Collections;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Interface.Chart;
using GalvaRia.Interface.Layout;
using GalvaRia.Interface.Messages;
using GalvaRia.Interface.QuoteMessage;
using GalvaRia.Model;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Converters;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.Widgets.QuickOrder;
using GalvaRia.Widgets.ListDataCollection;
using GalvaRia.Widgets.Chart.Controls.Menus;

using GalvaRia.Widgets.OptionT.ChartView;
using GalvaRia.Widgets.OptionT.ChartView.Layers;
using GalvaRia.Widgets.OptionT.ChartView.Overlays;
using GalvaRia.Widgets.OptionT.Models;
using GalvaRia.Widgets.OptionT.Presentation;
using GalvaRia.Widgets.StreamingList;
using GalvaRia.Widgets.StreamingListBase;
using GalvaRia.Widgets.StreamingListBase.FilterInterfaces;
using GalvaRia.Widgets.Controls;
using ManyWidgets.Conv3.Widgets.Controls;
using ManyWidgets.Conv3.Widgets.Models;
using ManyWidgets.Conv3.Widgets.ViewModels;
using ManyWidgets.Conv3.Widgets.ViewModels.Commands;
using ChartPoint = OxyPlot.DataPoint;
using ChartOxyColor = OxyPlot.OxyColor;
using ChartScatterSeries = OxyPlot.Series.ScatterSeries;
using ChartLineSeries = OxyPlot.Series.LineSeries;
using OxyPlot;
using OxyPlot.Series;
using ChartDateTimeKind = GalvaRia.Widgets.OptionT.Presentation.ChartDateTimeKind;
using Hithink.OptionTrader2;

namespace GalvaRia.Widgets.OptionT;

/// <summary>
/// None is zero, so a default OptionTopFilter applies no measure. The other five members follow in
/// order from 1 to 5, ending with ImpliedVolatility at 5.
/// </summary>
public enum OptionTopFilter
{
    None,
    Volume,       // 成交量
    OpenInterest, // 持仓量
    RisePercent,  // 涨幅
    FallPercent,  // 跌幅
    ImpliedVolatility // 隐含波动率
}

/// <summary>
/// All is zero and so the default value; InTheMoney is 1 and OutOfTheMoney is 2.
/// </summary>
public enum OptionMoneynessFilter
{
    All,
    InTheMoney,
    OutOfTheMoney
}
