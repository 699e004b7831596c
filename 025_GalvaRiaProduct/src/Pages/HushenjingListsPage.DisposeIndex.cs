using Avalonia.Controls.Primitives;
using GalvaRia.Business.Formatting;
using GalvaRia.UI;
using GalvaRia.Interface.Selection;
using GalvaRia.Model;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 卸载：采集清理、事件解绑、存档

    #endregion 指标 / 收藏 / 读取 / 存储系列工具按钮

    #region 预留：国标 / 8055 按钮回调

    #endregion 地域分布 / 本日采集 / 本周采集 / 5日净差 / 10日净差 两张分布图
}
