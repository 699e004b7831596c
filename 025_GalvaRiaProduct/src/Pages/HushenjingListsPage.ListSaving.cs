using GalvaRia.ServiceBase;
using Avalonia.Controls;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 右键：写选股内容到清单（落地）

    #endregion
}
