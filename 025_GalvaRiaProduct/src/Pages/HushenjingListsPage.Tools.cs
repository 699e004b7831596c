using Avalonia.Collections;
using GalvaRia.Business;
using GalvaRia.UI;
using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 工具栏按钮回调修订

    #endregion
}
