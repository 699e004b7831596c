using GalvaRia.Model;

namespace GalvaRia.Interface.QuoteResponse;

/// <summary>
/// 实时行情推送数据接口
/// 定义实时报价推送数据的标准接口
/// 按证券组织数据，提供证券相关的报价信息
/// </summary>
public interface IRealTimePushData
{
    /// <summary>
    /// 获取推送数据集合
    /// 推送数据以列表形式存储，每个证券对应一个报价数据项
    /// 数据项通过质量字段（QuoteField）组织报价信息
    /// </summary>
    List<Dictionary<QuoteField, object>> data { get; }

    /// <summary>
    /// Extra fields for the whole push, not tied to one security.
    /// </summary>
    Dictionary<QuoteField, FieldValue> ExtraData { get; }

    /// <summary>
    /// 根据证券代码查找对应的推送数据
    /// </summary>
    /// <param name="security">要查找的证券对象</param>
    /// <returns>证券对应的质量字段和数据字典，如果未找到返回null</returns>
    Dictionary<QuoteField, object> FindDataBySecurity(Security security);
}
