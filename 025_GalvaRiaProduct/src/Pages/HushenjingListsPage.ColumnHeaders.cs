using GalvaRia.Model;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using GalvaRia.UI;
using GalvaRia.Util;
using GalvaRia.Business.Formatting;
using GalvaRia.Http;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 修订：时模列分组（内存下发"宽度量"错判、构造时模列 99% 变色旧逻辑）

    #endregion
}
