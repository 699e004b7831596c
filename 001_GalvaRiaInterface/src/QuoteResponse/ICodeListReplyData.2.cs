/*
 * Code search reply: a list of items, each with raw and display forms of market and code, a name,
 * and a Market value.
 */
using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 定义代码搜索返回数据的展示条目集合。
/// </summary>
public interface ICodeListReplyData
{
    List<ICodeListItem> Data { get; }
}

/// <summary>
/// 定义代码搜索条目的市场、代码与名称展示字段。
/// </summary>
public interface ICodeListItem
{
    string MarketStr { get; }

    string CodeStr { get; }

    string Name { get; }

    string MarketDisplay { get; }

    string CodeDisplay { get; }

    Market Market { get; }
}
