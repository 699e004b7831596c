using System.Collections.Concurrent;
using System.Net.Http;
using GalvaRia.Http;
using GalvaRia.ServiceBase;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
}
