using System.Text.Json;
using GalvaRia.Business.Authentication;
using GalvaRia.Business.Paths;
using GalvaRia.Logging;
using GalvaRia.Util;

namespace GalvaRia.Product.Pages;

/// <summary>
/// 自选股报价表过滤条件 Checkbox 的勾选状态（按当前登录用户隔离持久化）
/// </summary>
internal sealed record HushenjingQuoteFilterState(
    bool ExcludeGrowth,
    bool ExcludeScience,
    bool ExcludeSt,
    bool ExcludeNewListings,
    int NewListingDays);
