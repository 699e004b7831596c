/*
 * Registers the exec-order widget under its widget key. Each CreateWidget call builds a new
 * ExecOrderWidget, using the trade service that the service locator resolves at the moment of the
 * call.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.Business;
using GalvaRia.Business.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.Instruments;
using GalvaRia.ServiceBase.SecurityData;
using GalvaRia.Trade.Widgets.Common;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Trade.Widgets.ExecOrderWidget;

public sealed class ExecOrderWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.QryExecOrder;

    public override Widget CreateWidget()
        => new ExecOrderWidget(ServiceBase.Infrastructure.ServiceLocator.GetService<Interface.Trade.ITrade>());
}
