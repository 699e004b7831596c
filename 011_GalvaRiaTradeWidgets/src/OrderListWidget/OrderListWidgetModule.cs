/*
 * Registers the order-list widget under the order-info widget key. Each CreateWidget call builds a
 * fresh OrderListWidget and passes it the trade service resolved from the service locator at that
 * moment, not one held by the module.
 */
using System.Text.Json;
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

namespace GalvaRia.Trade.Widgets.OrderListWidget;

public class OrderListWidgetModule : ViewableModule
{
    public override string WidgetKey => TradeWidgetKeys.QryOrderInfo;

    public override Widget CreateWidget()
    {
        return new OrderListWidget(ServiceBase.Infrastructure.ServiceLocator.GetService<GalvaRia.Interface.Trade.ITrade>());
    }
}
