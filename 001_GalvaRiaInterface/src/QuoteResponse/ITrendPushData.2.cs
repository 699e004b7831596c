using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 异动挂牌推送数据接口
/// 定义异动挂牌推送数据的标准接口
/// 按证券组织数据，提供异动挂牌相关的报价信息
/// </summary>
public interface ITrendPushData
{
    /// <summary>
    /// 获取推送数据集合
    /// 推送数据以列表形式存储，每个证券对应一个报价数据项
    /// 数据项通过质量字段（QuoteField）组织报价信息
    /// </summary>
    List<TrendPushDataItemV2> data { get; set; }

    /// <summary>
    /// 标的code
    /// </summary>
    Security FullCode { get; set; }
}
