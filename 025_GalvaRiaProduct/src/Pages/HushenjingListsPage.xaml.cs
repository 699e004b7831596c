using Avalonia.Controls.Primitives;
using GalvaRia.UI;
using Avalonia.Threading;
using GalvaRia.ServiceBase;
using GalvaRia.Model;
using GalvaRia.Interface.SecurityPaintGrid;
using Avalonia.Layout;
using GalvaRia.Interface.Selection;
using GalvaRia.Util;
using GalvaRia.Business;
using Avalonia.Input;
using GalvaRia.Business.Formatting;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
}
