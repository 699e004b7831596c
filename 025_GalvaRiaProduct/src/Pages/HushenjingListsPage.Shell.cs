using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using GalvaRia.UI;
using System.Collections.Concurrent;
using Avalonia.Input;
using Avalonia.Media;
using GalvaRia.ServiceBase;
using GalvaRia.Util;
using GalvaRia.Interface.Diagnostics;
using GalvaRia.Trade.Abstractions;
using Avalonia.Collections;
using GalvaRia.Model;

namespace GalvaRia.Product.Pages;

internal sealed partial class HushenjingListsPage
{
    #region 构造：同一个 HushenjingListsPage 按 TabButton 取值设主菜单
    #endregion
}
