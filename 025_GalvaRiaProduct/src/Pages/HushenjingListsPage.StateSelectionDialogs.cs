using GalvaRia.UI;
using GalvaRia.ServiceBase;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 对话框：读取清单

    #endregion
}
