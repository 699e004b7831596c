using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using KeyAndReadme;
using GalvaRia.Interface.GlobalEvents;
using GalvaRia.Language.Keys;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.Model.Order;
using GalvaRia.UI;
using GalvaRia.UI.Controls;
using GalvaRia.Util.Runtime;
using GalvaRia.Util.Trade.Subscription;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 创建行操作菜单
    /// </summary>
    public partial class PositionWidget : Common.TradeWidgetBase
    {
    }
}
