/*
 * Actions a streaming list can take from key or paging input, plus filter and subscribe steps;
 * KeyDown is first, so it is the default value.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using GalvaRia.Interface.Messages;
using GalvaRia.Model;
using ManyWidgets.Conv3.Widgets.Controls;
using DataGrid = ManyWidgets.Conv3.Widgets.Controls.DataGrid.DataGrid;
using DataGridRow = ManyWidgets.Conv3.Widgets.Controls.DataGrid.DataGridRow;
using ScrollEventArgs = ManyWidgets.Conv3.Widgets.Controls.DataGrid.ScrollEventArgs;
using Avalonia.Threading;
using GalvaRia.Interface.Timer;
using GalvaRia.Widgets.Chart.Controls;
using GalvaRia.Widgets.Converters;
using GalvaRia.Widgets.ListDataCollection;
using GalvaRia.Widgets.StreamingListBase.FilterInterfaces;

namespace GalvaRia.Widgets.StreamingListBase;

public enum KeyAction
{
    KeyDown,
    KeyUp,
    PageDown,
    PageUp,
    Filter,
    Subscribe,
    /// <summary>
    /// None is last, not zero, so default(KeyAction) is KeyDown rather than None; checks for an
    /// unset action must not rely on the default.
    /// </summary>
    None
}
