using GalvaRia.UI;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 工具栏按钮：指标 / 收藏 / 读取 / 存储

    #endregion
}
