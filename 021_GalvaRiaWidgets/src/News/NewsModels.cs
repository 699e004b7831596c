using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalvaRia.Business.QuoteData.DisplayModels;
using GalvaRia.Http;
using GalvaRia.Interface.Quote;
using GalvaRia.Logging;
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;
using GalvaRia.Util;

namespace GalvaRia.Widgets.News;

/// <summary>
/// 承载资讯页面可直接展示的轻量视图状态。
/// </summary>
internal sealed record NewsViewState(
    string StatusMessage,
    bool CanLoadMore,
    bool HasItems);

/// <summary>
/// 承载新闻列表更新所需的完整展示数据。
/// 页面更新时需要同时知道当前聚合状态、列表内容以及本次增量插入项。
/// </summary>
internal sealed record NewsViewUpdate(
    NewsViewState State,
    bool ReplaceItems,
    IReadOnlyList<NewsItem> Items,
    IReadOnlyList<NewsInsertResult> InsertedItems);
