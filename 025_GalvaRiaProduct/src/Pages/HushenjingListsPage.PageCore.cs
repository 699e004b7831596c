using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using GalvaRia.Business;
using GalvaRia.Business.Formatting;
using GalvaRia.Business.Graduated;
using GalvaRia.Interface.Security;
using GalvaRia.Model;
using GalvaRia.Model.Beans.TimeChart;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Workspace.MarketListEditing;
using GalvaRia.ServiceBase.MarketData.FileFormats;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Workspace.Settings;
using GalvaRia.Business.Datasets.StockAllocation;
using GalvaRia.Model.Local;
using GalvaRia.Interface.MarketInformation.Board;
using ItemCollectionData = GalvaRia.UI.ItemCollectionData;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 三级导航：行情列表
    #endregion
}
