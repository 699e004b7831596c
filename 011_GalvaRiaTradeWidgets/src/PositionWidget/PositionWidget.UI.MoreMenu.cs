using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using GalvaRia.CompositeControl.TradeControl;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 反向平仓/多挡报单方法
    /// </summary>
    public partial class PositionWidget : GalvaRia.Trade.Widgets.Common.TradeWidgetBase
    {
    }
}
