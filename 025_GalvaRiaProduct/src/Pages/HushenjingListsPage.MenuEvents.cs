using GalvaRia.Http;
using GalvaRia.Interface.WorkSuite;
using GalvaRia.Model;
using GalvaRia.Model.Beans.Security;
using GalvaRia.Util;
using GalvaRia.Interface.Security;
using GalvaRia.Interface.Services;
using GalvaRia.ServiceBase;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 右键针对：真实 股票
    #endregion
}
