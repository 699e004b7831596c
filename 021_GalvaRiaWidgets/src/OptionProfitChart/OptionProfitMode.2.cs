/*
 * Two-value mode used by the option profit chart; the file declares only this enum, so everything
 * else here is the values and their order.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.Interface.Messages;
using GalvaRia.Model;
using GalvaRia.Parser;
using GalvaRia.Widgets.Chart;
using GalvaRia.Widgets.Converters;
using GalvaRia.Widgets.FutureSecurityList;
using ManyWidgets.Conv3.Widgets.Controls;
using Avalonia;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using GalvaRia.Util;
using GalvaRia.Business;
using GalvaRia.Widgets.Controls;
using GalvaRia.Interface.QuoteMessage;
using GalvaRia.Interface.Setting;
using GalvaRia.Widgets.FutureSecurityList.Indicators;
using Gfx.Input.DataFlow;
using Gfx.Input.MouseHandler;
using Hithink.OptionTrader2;

namespace GalvaRia.Widgets.OptionProfitChart;

/// <summary>
/// Buy is first, so a default or unset value reads as Buy.
/// </summary>
public enum OptionProfitMode
{
    Buy,
    Sell
}
