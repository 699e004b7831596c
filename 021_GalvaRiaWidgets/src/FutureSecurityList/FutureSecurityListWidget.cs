/*
 * Enums for filtering the futures security list by category and for naming watch list sources.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Interface.Layout;
using GalvaRia.Interface.Messages;
using GalvaRia.Interface.QuoteMessage;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Widgets.AdvanceUI.Controls;
using GalvaRia.Widgets.BasicOrderTool;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Converters;
using GalvaRia.Widgets.FutureSecurityList;
using GalvaRia.Widgets.QuickOrder;
using GalvaRia.Widgets.ListDataCollection;
using GalvaRia.Widgets.ListSelector;
using GalvaRia.Widgets.OptionProfitChart;
using GalvaRia.Widgets.OptionT;
using GalvaRia.Widgets.QuoteCollapsableList;
using GalvaRia.Widgets.StreamingList;
using GalvaRia.Widgets.StreamingListBase;
using ManyWidgets.Conv3.Widgets.Controls;
using GalvaRia.Widgets.News;

namespace GalvaRia.Widgets.FutureSecurityList;

public enum FuturesFilterCategory
{
    Futures,
    Options,
    Arbitrage,
    Overseas,
    Forex,
    Gold,
    Other,
}

public enum WatchListSource
{
    AllMain,
    CzceNight,
    RecentlyViewed,
    /// <summary>
    /// CustomArbitrage and JalsavanWatchList are pinned to 4 and 5, so 3 names no member and
    /// members inserted above cannot shift these two. AllMain, CzceNight and RecentlyViewed take 0,
    /// 1 and 2 by position.
    /// </summary>
    CustomArbitrage = 4,
    JalsavanWatchList = 5,
}
