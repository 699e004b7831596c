using GalvaRia.UI;
using GalvaRia.ServiceBase;
using Avalonia.Collections;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 右键：切换多周期同步

    #endregion
    #region 右键：架构志存档（内容）
    #endregion

    #region 工具栏系列按钮

    #endregion
}
