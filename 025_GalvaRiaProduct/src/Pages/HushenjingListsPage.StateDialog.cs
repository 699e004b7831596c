using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 工具栏按钮：取消采集、随机1颗、模式二选一、面积乘加、取消上次操作

    #endregion
}
