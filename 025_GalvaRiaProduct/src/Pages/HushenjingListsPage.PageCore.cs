using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Model;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 三级导航：行情列表
    #endregion
}
