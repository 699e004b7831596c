using GalvaRia.Http;
using Avalonia.Collections;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Business.Formatting;
using GalvaRia.Interface.Selection;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

#region 分段主控
                #endregion

internal sealed partial class HushenjingListsPage
{
}
