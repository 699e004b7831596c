using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Threading;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Data.Converters;
using GalvaRia.Logging;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using System.Collections.Concurrent;

using GalvaRia.UI;
using GalvaRia.Trade.Widgets.Common;

namespace GalvaRia.Trade.Widgets.PositionWidget
{
    /// <summary>
    /// 刷新方法拆分出来
    /// </summary>
    public partial class PositionWidget : Common.TradeWidgetBase
    {
    }
}
