using GalvaRia.Business;
using Avalonia.Controls;
using GalvaRia.Interface.WorkSuite;
using Avalonia.Threading;
using GalvaRia.Util;
using GalvaRia.Workspace.Settings;
using GalvaRia.Interface.Security;
using Task = System.Threading.Tasks.Task;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Infrastructure.DependencyInjection;
using GalvaRia.Interface.Selection;
using GalvaRia.Model.Local;
using GalvaRia.ClientModel;
using GalvaRia.ServiceBase.MarketData.FileFormats;
using GalvaRia.ServiceBase.Runtime.TaskScheduling;
using GalvaRia.Trade.Abstractions;
using GalvaRia.Workspace.MarketListEditing;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 当日个股涨速→涨跌幅动态换算

    #endregion 当日个股涨速→涨跌幅动态换算
}
