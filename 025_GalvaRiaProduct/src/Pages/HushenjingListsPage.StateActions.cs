using GalvaRia.UI;
using GalvaRia.ServiceBase;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input.Platform;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 8055 任务对话框

    #endregion

    #region 工具栏按钮回调

    #endregion

    #region 复制/导出

    #endregion
}
