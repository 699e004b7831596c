using Avalonia.Controls.Primitives;
using GalvaRia.Workspace.Settings;
using GalvaRia.UI;
using GalvaRia.Interface.Workbench;
using Avalonia.Threading;
using GalvaRia.ServiceBase;
using GalvaRia.Model;
using GalvaRia.Interface.SecurityPaintGrid;
using Avalonia.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Util;
using GalvaRia.Business;
using GalvaRia.Interface.WorkSuite;
using Avalonia.Input;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.MarketInformation.Chart;
using GalvaRia.Interface.Console;
using GalvaRia.Interface.MarketNavigation;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
}
