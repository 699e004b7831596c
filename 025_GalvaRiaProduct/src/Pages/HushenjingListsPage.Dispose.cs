using GalvaRia.UI;
using GalvaRia.Business;
using Avalonia;
using GalvaRia.Interface.Security.ListExport;
using Avalonia.Interactivity;
using GalvaRia.Interface.Watchlist;
using GalvaRia.Interface.Workbench;
using GalvaRia.Interface.WorkSuite;
using GalvaRia.Model;
using GalvaRia.Workspace.Settings;
using GalvaRia.Util;
using GalvaRia.Business.Account;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Interface.Security.ListMenu;
using GalvaRia.Interface.Selection;
using GalvaRia.Interface.Services;
using Avalonia.Threading;
using GalvaRia.Http.RemoteConfig;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 卸载 / 高度 / 列表滚动事件
    #endregion
}
