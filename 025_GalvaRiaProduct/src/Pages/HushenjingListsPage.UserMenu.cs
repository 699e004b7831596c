using GalvaRia.UI;
using GalvaRia.Business;
using Avalonia.Threading;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 主菜单 针对系统库 清单操作

    #endregion
}
