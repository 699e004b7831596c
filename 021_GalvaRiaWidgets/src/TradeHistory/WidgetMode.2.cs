/*
 * Two display modes for the trade history widget; DefaultType is first and so is the default.
 */
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Media;
using GalvaRia.UI;
using GalvaRia.UI.Themes;
using GalvaRia.Util;
using ManyWidgets.Conv3.Widgets.Controls;
using ManyWidgets.Conv3.Widgets.Models;
using ManyWidgets.Conv3.Widgets.ViewModels;
using MvvmCommandLine.Widgets.Utils;

namespace GalvaRia.Widgets.TradeHistory;

/// <summary>
/// Adding members before Brief would change its underlying value.
/// </summary>
public enum WidgetMode
{
    DefaultType,
    Brief
}
