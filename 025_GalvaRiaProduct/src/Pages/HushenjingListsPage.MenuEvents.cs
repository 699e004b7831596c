using GalvaRia.Http;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.ServiceBase;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 右键针对：真实 股票
    #endregion
}
