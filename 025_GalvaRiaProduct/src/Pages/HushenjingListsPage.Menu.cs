using Avalonia.Interactivity;
using GalvaRia.ServiceBase;
using GalvaRia.UI;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 列选择菜单
    #endregion

    #region 复制到清单：取消对话框 + 按当前列表定义选码 + 落地 + 提示
    #endregion
}
