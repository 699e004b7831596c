using GalvaRia.UI;
using Avalonia.Threading;
using GalvaRia.ServiceBase;
using Avalonia.Controls.Primitives;
using GalvaRia.Util;
using Avalonia.Collections;
using GalvaRia.Business.Formatting;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 行情表格列
    #endregion
}
