/*
 * Holds page-level list-filter settings: the active-security-code-set scope kept as an integer
 * index, and the name of the list-filter configuration, which starts as the persister's default
 * name and is reset to it again by RestorePersistedContent.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using GalvaRia.Business.Accounts.Online;
using GalvaRia.Business.Coding;
using GalvaRia.Business.Datasets.QuoteBasic;
using GalvaRia.Business.Formatting;
using GalvaRia.Http;
using GalvaRia.Interface.MarketInformation.Hushenjing;
using GalvaRia.Interface.MarketInformation.PriceTimeChart;
using GalvaRia.Interface.MarketNavigation;
using GalvaRia.Interface.StockCode;
using GalvaRia.Interface.Workbench;
using GalvaRia.Model;
using GalvaRia.ServiceBase;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Trade.Abstractions;
using GalvaRia.UI;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

#region 字体与字号

#endregion

internal sealed partial class HushenjingListsPage
{
    /// <summary>
    /// Taken by casting the enum member, so it follows the value of
    /// SecurityListFilterScope.ActiveSecurityCodeSet rather than a fixed number.
    /// </summary>
    private const int FilterBySecurityCodeSetIndex = (int)SecurityListFilterScope.ActiveSecurityCodeSet;

    // 大分类为"文件"的清单项：代码来自 QCH 等文件，点"填充"后需按五档折半请求
    private string _listFilterConfigName = SecurityListFilterPersister.DefaultConfigName;

    #region 主窗口大小 / 菜单显隐（Code 已迁至清单筛选持久化）
    #endregion
}
