using GalvaRia.Business;
using Avalonia.Controls;
using Avalonia.Threading;
using GalvaRia.Util;
using Task = System.Threading.Tasks.Task;
using GalvaRia.Interface.Selection;
using GalvaRia.Trade.Abstractions;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 当日个股涨速→涨跌幅动态换算

    #endregion 当日个股涨速→涨跌幅动态换算
}
