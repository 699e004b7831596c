using GalvaRia.UI;
using GalvaRia.Business;
using Avalonia;
using Avalonia.Interactivity;
using GalvaRia.Model;
using GalvaRia.Util;
using GalvaRia.Interface.Selection;
using Avalonia.Threading;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 卸载 / 高度 / 列表滚动事件
    #endregion
}
