using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData;

/// <example>
/// Markets.Special
/// </example>
public sealed class Markets()
{
    /// <summary>
    /// 特殊市场
    /// </summary>
    public static readonly Market Special = Market.Parse("SPECIAL");

    /// <summary>
    /// 上交所A股\n市场
    /// </summary>
    public static readonly Market ShanghaiStockA = Market.Parse("USHA");

    /// <summary>
    /// 上交所B股\n市场
    /// </summary>
    public static readonly Market ShanghaiStockB = Market.Parse("USHB");

    /// <summary>
    /// 上证指数\n市场
    /// </summary>
    public static readonly Market ShanghaiIndex = Market.Parse("USHI");

    /// <summary>
    /// 上交所基金\n市场
    /// </summary>
    public static readonly Market ShanghaiFund = Market.Parse("USHJ");

    /// <summary>
    /// 上交所风险警示板\n市场
    /// </summary>
    public static readonly Market ShanghaiRisk = Market.Parse("USHT");

    /// <summary>
    /// 创业板市场
    /// </summary>
    public static readonly Market UZZI = Market.Parse("UZZI");

    /// <summary>
    /// 上海CDR市场
    /// </summary>
    public static readonly Market ShanghaiCDR = Market.Parse("USHC");

    /// <summary>
    /// 深圳CDR市场
    /// </summary>
    public static readonly Market ShenzhenCDR = Market.Parse("USZC");

    /// <summary>
    /// 终止上市
    /// 市场
    /// </summary>
    public static readonly Market StockOff = Market.Parse("USHP");

    /// <summary>
    /// 退市板块
    /// 市场
    /// </summary>
    public static readonly Market QuitArrange = Market.Parse("USZP");

    /// <summary>
    /// 深交所A股
    /// 市场
    /// </summary>
    public static readonly Market ShenzhenStockA = Market.Parse("USZA");

    /// <summary>
    /// 深交所B股
    /// 市场
    /// </summary>
    public static readonly Market ShenzhenStockB = Market.Parse("USZB");

    /// <summary>
    /// 深证指数
    /// 市场
    /// </summary>
    public static readonly Market ShenzhenIndex = Market.Parse("USZI");

    /// <summary>
    /// 深交所基金
    /// 市场
    /// </summary>
    public static readonly Market ShenzhenFund = Market.Parse("USZJ");

    /// <summary>
    /// 中金所
    /// 市场
    /// </summary>
    public static readonly Market UIFI = Market.Parse("UIFI");

    /// <summary>
    /// 沪深300及中证500股指期
    /// 市场
    /// </summary>
    public static readonly Market IndexFuture = Market.Parse("UIFF");

    /// <summary>
    /// 同花顺指数
    /// 市场
    /// </summary>
    public static readonly Market JalsavanIndex = Market.Parse("URFI");

    /// <summary>
    /// 同花顺树形行业
    /// 市场
    /// </summary>
    public static readonly Market JalsavanTreeIndustry = Market.Parse("URFA");

    /// <summary>
    /// 香港股
    /// 市场
    /// </summary>
    public static readonly Market HongkongStock = Market.Parse("UHKM");

    /// <summary>
    /// 香港指数
    /// 市场
    /// </summary>
    public static readonly Market HongkongIndex = Market.Parse("UHKI");

    /// <summary>
    /// 香港股－国际报价
    /// 市场
    /// </summary>
    public static readonly Market HongkongStockG = Market.Parse("UHKG");

    /// <summary>
    /// 香港基金
    /// 市场
    /// </summary>
    public static readonly Market HongkongFund = Market.Parse("UHKT");

    /// <summary>
    /// 香港窝轮
    /// 市场
    /// </summary>
    public static readonly Market HongkongW = Market.Parse("UHKW");

    /// <summary>
    /// 香港权证（无界窝轮ETF类型）
    /// 市场
    /// </summary>
    public static readonly Market HongkongD = Market.Parse("UHKD");

    /// <summary>
    /// 香港牛熊证
    /// 市场
    /// </summary>
    public static readonly Market HongkongB = Market.Parse("UHKB");

    /// <summary>
    /// 恒生指数期货
    /// 市场
    /// </summary>
    public static readonly Market HongKongFutures = Market.Parse("UHFI");

    /// <summary>
    /// 恒生指数期货
    /// 市场
    /// </summary>
    public static readonly Market HongKongFuturesIndex = Market.Parse("UHFF");

    /// <summary>
    /// 恒生指数期货
    /// 市场
    /// </summary>
    public static readonly Market HongKongFuturesStock = Market.Parse("UHFS");

    /// <summary>
    /// 恒生指数期货
    /// 市场
    /// </summary>
    public static readonly Market HongKongFuturesInterestRate = Market.Parse("UHFR");

    /// <summary>
    /// 恒生指数期货
    /// 市场
    /// </summary>
    public static readonly Market HongKongFuturesOtherMarket = Market.Parse("UHFZ");

    /// <summary>
    /// 美国C指数
    /// 市场
    /// </summary>
    public static readonly Market UsaUnyc = Market.Parse("UNYC");

    /// <summary>
    /// 美国Y类型指数
    /// 市场
    /// </summary>
    public static readonly Market UsaUnyi = Market.Parse("UNYI");

    /// <summary>
    /// 美国N股(纽交所)
    /// 市场
    /// </summary>
    public static readonly Market UsaNyse = Market.Parse("UNYN");

    /// <summary>
    /// 美国A股(美交所)
    /// 市场
    /// </summary>
    public static readonly Market UsaAmes = Market.Parse("UNYA");

    /// <summary>
    /// 美国Q指数
    /// 市场
    /// </summary>
    public static readonly Market UsaUnqi = Market.Parse("UNQI");

    /// <summary>
    /// 美国Q股(纳斯达克)
    /// 市场
    /// </summary>
    public static readonly Market UsaNasdaqQ = Market.Parse("UNQQ");

    /// <summary>
    /// 美国S股(纳斯达克)
    /// 市场
    /// </summary>
    public static readonly Market UsaNasdaqS = Market.Parse("UNQS");

    /// <summary>
    /// 美欧交
    /// 市场
    /// </summary>
    public static readonly Market UsaBatsNyse = Market.Parse("UUSD");

    /// <summary>
    /// 美欧交
    /// 市场
    /// </summary>
    public static readonly Market UsaBatsNsdq = Market.Parse("UUSA");

    /// <summary>
    /// 美国指数
    /// 市场
    /// </summary>
    public static readonly Market UsaIndex = Market.Parse("UFII");

    /// <summary>
    /// 外汇指数
    /// 市场
    /// </summary>
    public static readonly Market foreign_exchange = Market.Parse("UFXI");

    /// <summary>
    /// 外汇市场
    /// 市场
    /// </summary>
    public static readonly Market BasicForeignExchange = Market.Parse("UFXB");

    /// <summary>
    /// 外汇市场
    /// 市场
    /// </summary>
    public static readonly Market ReverseForeignExchange = Market.Parse("UFXR");

    /// <summary>
    /// 外汇市场
    /// 市场
    /// </summary>
    public static readonly Market CrossForeignExchange = Market.Parse("UFXC");

    /// <summary>
    /// 申万指数
    /// 市场
    /// </summary>
    public static readonly Market ShenWanIndex = Market.Parse("USWS");

    /// <summary>
    /// 商品指数
    /// 市场
    /// </summary>
    public static readonly Market CommodityIndex = Market.Parse("UCFI");

    /// <summary>
    /// 上海商品期货
    /// 市场
    /// </summary>
    public static readonly Market ShangHaiFutures = Market.Parse("UCFS");

    /// <summary>
    /// 大连商品期货
    /// 市场
    /// </summary>
    public static readonly Market DaLianFutures = Market.Parse("UCFD");

    /// <summary>
    /// 郑州商品期货
    /// 市场
    /// </summary>
    public static readonly Market ZhengZhouFutures = Market.Parse("UCFZ");

    /// <summary>
    /// 大连商品期货均价
    /// 市场
    /// </summary>
    public static readonly Market DaLianAvgFutures = Market.Parse("UDEF");

    /// <summary>
    /// 国际商品期货
    /// 市场
    /// </summary>
    public static readonly Market ForeignFutures = Market.Parse("UCMN");

    /// <summary>
    /// 特定商品期货
    /// 市场
    /// </summary>
    public static readonly Market SpecialFutures = Market.Parse("UFIS");

    /// <summary>
    /// 上海黄金期货
    /// 市场
    /// </summary>
    public static readonly Market ShangHaiGold = Market.Parse("USGG");

    /// <summary>
    /// 国际贵金属
    /// 市场
    /// </summary>
    public static readonly Market PreciousMetal = Market.Parse("UCMC");

    /// <summary>
    /// 伦敦ICE期货行情
    /// 市场
    /// </summary>
    public static readonly Market LondonIce = Market.Parse("UCMS");

    /// <summary>
    /// 新三板(暂用股转协市场ID)
    /// 市场
    /// </summary>
    public static readonly Market XinSanBan = Market.Parse("USTA");

    /// <summary>
    /// 上海债券
    /// 市场
    /// </summary>
    public static readonly Market ShanghaiBond = Market.Parse("USHD");

    /// <summary>
    /// 深圳债券
    /// 市场
    /// </summary>
    public static readonly Market ShenzhenBond = Market.Parse("USZD");

    /// <summary>
    /// 股转系统优先股
    /// 市场
    /// </summary>
    public static readonly Market NewThreeBoardA = Market.Parse("USTA");

    /// <summary>
    /// 股转系统普通股
    /// 市场
    /// </summary>
    public static readonly Market NewThreeBoardB = Market.Parse("USTB");

    /// <summary>
    /// 股转系统暂停转让
    /// 市场
    /// </summary>
    public static readonly Market NewThreeBoardT = Market.Parse("USTT");

    /// <summary>
    /// 股转系统指数
    /// 市场
    /// </summary>
    public static readonly Market NewThreeBoardIndex = Market.Parse("USTI");

    /// <summary>
    /// 伦交所期货
    /// 市场
    /// </summary>
    public static readonly Market UKQBYG = Market.Parse("UEUA");

    /// <summary>
    /// 英国富时指数
    /// 市场
    /// </summary>
    public static readonly Market UKIndex = Market.Parse("UEUI");

    /// <summary>
    /// 伦交所期货
    /// 市场
    /// </summary>
    public static readonly Market YYLXFuture = Market.Parse("UCMS");

    /// <summary>
    /// 股指期权 - Wind市场代码属于股指期货
    /// 市场
    /// </summary>
    public static readonly Market IndexOption = Market.Parse("UIFB");

    /// <summary>
    /// 大连期权
    /// 市场
    /// </summary>
    public static readonly Market DLOption = Market.Parse("UCFT");

    /// <summary>
    /// 大连期权
    /// 市场
    /// </summary>
    public static readonly Market DLSOption = Market.Parse("UDLO");

    /// <summary>
    /// 郑州白糖期权
    /// 市场
    /// </summary>
    public static readonly Market ZZOption = Market.Parse("UCFL");

    /// <summary>
    /// 上海商品期权
    /// 市场
    /// </summary>
    public static readonly Market SHOption = Market.Parse("UCFX");

    /// <summary>
    /// 上海能源市场
    /// 市场
    /// </summary>
    public static readonly Market USOI = Market.Parse("USOI");

    /// <summary>
    /// 上海能源期权行情
    /// 市场
    /// </summary>
    public static readonly Market SHANGFOption = Market.Parse("USOO");

    /// <summary>
    /// 深圳能源市场
    /// 市场
    /// </summary>
    public static readonly Market UZOI = Market.Parse("UZOI");

    /// <summary>
    /// 深圳能源期权行情
    /// 市场
    /// </summary>
    public static readonly Market SHENFOption = Market.Parse("UZOO");

    /// <summary>
    /// 沪伦通标的
    /// 市场
    /// </summary>
    public static readonly Market UCMI = Market.Parse("UCMI");

    /// <summary>
    /// 沪股通标的（广州版）
    /// 市场
    /// </summary>
    public static readonly Market USHA = Market.Parse("USHA");

    /// <summary>
    /// 沪股通指数（广州版）
    /// 市场
    /// </summary>
    public static readonly Market USHI = Market.Parse("USHI");

    /// <summary>
    /// 深股通标的（广州版）
    /// 市场
    /// </summary>
    public static readonly Market USZA = Market.Parse("USZA");

    /// <summary>
    /// 深股通指数（广州版）
    /// 市场
    /// </summary>
    public static readonly Market USZI = Market.Parse("USZI");

    /// <summary>
    /// 沪股通指数（广州版）
    /// 市场
    /// </summary>
    public static readonly Market USHT = Market.Parse("USHT");

    /// <summary>
    /// 美股通指数（广州版）
    /// 市场
    /// </summary>
    public static readonly Market USTM = Market.Parse("USTM");

    /// <summary>
    /// 大连商品期货套利
    /// 市场
    /// </summary>
    public static readonly Market UDFM = Market.Parse("UDFM");

    /// <summary>
    /// 郑州商品期货套利
    /// 市场
    /// </summary>
    public static readonly Market UZFM = Market.Parse("UZFM");

    /// <summary>
    /// 郑州硅铁期权
    /// 市场
    /// </summary>
    public static readonly Market ZZSOption = Market.Parse("UZCO");

    /// <summary>
    /// 广州期货交易所指数
    /// 市场
    /// </summary>
    public static readonly Market UGFI = Market.Parse("UGFI");

    /// <summary>
    /// 广州期货交易所合约
    /// 市场
    /// </summary>
    public static readonly Market GuangZhouFutures = Market.Parse("UGFF");

    /// <summary>
    /// 广州期货交易所期权合约
    /// 市场
    /// </summary>
    public static readonly Market GZOption = Market.Parse("UGFO");

    /// <summary>
    /// 广期所联动标的
    /// 市场
    /// </summary>
    public static readonly Market UGAM = Market.Parse("UGAM");

    /// <summary>
    /// 自定义套利标的
    /// 市场
    /// </summary>
    public static readonly Market UUAM = Market.Parse("UUAM");

    /// <summary>
    /// 上交所自定义套利标的
    /// 市场
    /// </summary>
    public static readonly Market USAM = Market.Parse("USAM");

    /// <summary>
    /// 伦交所自定义套利标的
    /// 市场
    /// </summary>
    public static readonly Market UNAM = Market.Parse("UNAM");

    /// <summary>
    /// CTF
    /// 市场
    /// </summary>
    public static readonly Market UCTF = Market.Parse("UCTF");

    /// <summary>
    /// NXF
    /// 市场
    /// </summary>
    public static readonly Market UNXF = Market.Parse("UNXF");

    /// <summary>
    /// CXF
    /// 市场
    /// </summary>
    public static readonly Market UCXF = Market.Parse("UCXF");

    /// <summary>
    /// MEF
    /// 市场
    /// </summary>
    public static readonly Market UMEF = Market.Parse("UMEF");

    /// <summary>
    /// USKI
    /// 市场
    /// </summary>
    public static readonly Market USKI = Market.Parse("USKI");

    /// <summary>
    /// USKM
    /// 市场
    /// </summary>
    public static readonly Market USKM = Market.Parse("USKM");

    /// <summary>
    /// USKG
    /// 市场
    /// </summary>
    public static readonly Market USKG = Market.Parse("USKG");

    /// <summary>
    /// UZKI
    /// 市场
    /// </summary>
    public static readonly Market UZKI = Market.Parse("UZKI");

    /// <summary>
    /// UZKM
    /// 市场
    /// </summary>
    public static readonly Market UZKM = Market.Parse("UZKM");

    /// <summary>
    /// VIX恐慌指数
    /// 市场
    /// </summary>
    public static readonly Market VIX = Market.Parse("UCVI");
}
