/*
 * Six fixed Security constants for market indices, each built from a market string and a code,
 * with two distinct markets among them. SecurityHelper builds NeedBidSecurityList from all six.
 */
using GalvaRia.Model;
using GalvaRia.ServiceBase.MarketData;

namespace GalvaRia.ServiceBase.SecurityData;

public sealed class RelatedSecurities
{
    public static readonly Security ShanghaiIndex = new Security("USHI", "1A0001");    // 上证指数
    public static readonly Security ShanghaiKeChuang50Index = new Security("USHI", "1B0688");    // 上证科创50
    public static readonly Security ShanghaiLegacyIndex = new Security("USHI", "1C0003");    // 上证指数（老）
    public static readonly Security ShenzhenIndex = new Security("USZI", "399001");    // 深证成指
    public static readonly Security ShenzhenSmallCapIndex = new Security("USZI", "399005");    // 深证小盘指数
    public static readonly Security ShenzhenChiNextIndex = new Security("USZI", "399006");    // 创业板指
    
    /// <summary>
    /// Every member is static, so an instance made through this empty constructor carries no data.
    /// </summary>
    public RelatedSecurities()
    {
    }
}
