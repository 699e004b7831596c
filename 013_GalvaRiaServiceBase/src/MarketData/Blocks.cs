/*
 * Catalogue of named Block constants, each pairing a fixed id with a display name, plus
 * collections built from them: a list of index blocks, a list of numbered system blocks, a map for
 * eight of those system blocks, a night-block map and a block-to-Market map. BlockExtension
 * compares blocks against these fields, and its TryGetBlockMarket reads BolcktoMarketDic. Static
 * field initialisers run top to bottom, so the dictionaries at the end can read every named Block
 * declared above them. index_stocks_list and jalsavan_zs are public and not readonly, so any
 * caller can replace them.
 */
using System.Collections.Generic;
using GalvaRia.Model;

namespace GalvaRia.ServiceBase.MarketData;

/// <summary>
/// Only static members are declared here, so an instance made through the default public
/// constructor carries no data of its own.
/// </summary>
public sealed class Blocks
{
    /// <summary>
    /// bad sits at -100, outside the run of negative ids (-1 down to -52) that the named blocks
    /// below use. Each negative id in this class appears once.
    /// </summary>
    public static readonly Block bad = new Block(-100, "");
    public static readonly Block my_favourite = new Block(-1, "自选股");//该板块域固定为-1
    public static readonly Block my_recent = new Block(-2, "最近浏览");//该板块域固定为-2
    public static readonly Block industry_type = new Block(-3, "关联报价");
    public static readonly Block local_securities = new Block(-9, "列表");
    public static readonly Block SecondaryStockPool = new Block(-14, "次新股");
    public static readonly Block UnlistedStockPool = new Block(-15, "新股发行");
    public static readonly Block lzhy = new Block(-17, "领涨行业");
    public static readonly Block lzgn = new Block(-18, "领涨概念");
    /// <summary>
    /// Names are not unique. 上期所, 大商所 and 郑商所 appear again with positive ids in shang_futures_main,
    /// da_shang_futures_main and zheng_shang_futures_main, and 科创板 is the name of both KCB and
    /// cn_KCB, so a name alone does not identify a block.
    /// </summary>
    public static readonly Block shang_futures = new Block(-25, "上期所");
    public static readonly Block da_shang_futures = new Block(-26, "大商所");
    public static readonly Block zheng_shang_futures = new Block(-27, "郑商所");
    public static readonly Block cross_foregin_exchange = new Block(-28, "交叉汇率");
    public static readonly Block reverse_foregin_exchange = new Block(-29, "反向汇率");
    public static readonly Block basic_foregin_exchange = new Block(-30, "基本汇率");
    /// <summary>
    /// ZSTL, DSTL, GQTL, SHTL and SNETL are each accepted by isMarketBlock. BolcktoMarketDic gives
    /// each its own Market (ZSTL to UZFM, DSTL to UDFM, GQTL to UGAM, SHTL to USAM, SNETL to UNAM).
    /// </summary>
    public static readonly Block ZSTL = new Block(-31, "郑商套利"); //指定名称，禁止修改
    public static readonly Block DSTL = new Block(-32, "大商套利"); //指定名称，禁止修改
    public static readonly Block guang_futures = new Block(-33, "广期所");
    public static readonly Block GQTL = new Block(-34, "广期套利"); //指定名称，禁止修改
    public static readonly Block VIX = new Block(-35, "波动率指数");
    public static readonly Block da_shang_avg_futures = new Block(-36, "大商所月均价");
    public static readonly Block SHTL = new Block(-37, "上期套利");
    public static readonly Block SNETL = new Block(-38, "上能套利");
    // 沪深股市
    public static readonly Block sh_sz_a = new Block(14, "沪深A股");
    public static readonly Block sh_sz_b = new Block(15, "沪深B股");
    public static readonly Block sh_a = new Block(21, "沪市A股");
    public static readonly Block sz_a = new Block(27, "深市A股");
    public static readonly Block sh_b = new Block(22, "沪市B股");
    public static readonly Block sz_b = new Block(28, "深市B股");
    public static readonly Block sh_t = new Block(56262, "风险警示");
    public static readonly Block sz_t = new Block(56263, "退市整理");
    public static readonly Block sh_sz_index = new Block(210, "沪深指数");
    public static readonly Block sh_index = new Block(52793, "上证指数");
    public static readonly Block sz_index = new Block(52792, "深圳指数");
    public static readonly Block hk_index = new Block(12, "港指指数");
    // 投资标的板块
    public static readonly Block sz_hk = new Block(54047, "深股通");
    public static readonly Block cdr_sh = new Block(52525, "沪市CDR");
    public static readonly Block cdr_sz = new Block(52520, "深市CDR");
    public static readonly Block cdr_sh_ld = new Block(52347, "沪伦通");
    public static readonly Block cdr_all = new Block(52521, "CDR");
    public static readonly Block shxl_index = new Block(52799, "上证系列指数");
    public static readonly Block szxl_index = new Block(52798, "深证系列指数");
    public static readonly Block zzxl_index = new Block(52797, "中证系列指数");
    public static readonly Block sjsbd = new Block(56060, "上交所标的");
    public static readonly Block cyb = new Block(53220, "创业板");
    public static readonly Block zxb = new Block(61437, "中小版");
    /// <summary>
    /// jalsavan_hs_bk and jalsavan_hszs_bk share id 61478 but have different names, so any lookup that goes
    /// by id cannot tell them apart.
    /// </summary>
    public static readonly Block jalsavan_hs_bk = new Block(61478, "沪深板块");
    public static readonly Block jalsavan_hszs_bk = new Block(61478, "同花顺指数");


    public static readonly Block hy_index_bk = new Block(52831, "行业指数");
    public static readonly Block gn_index_bk = new Block(52830, "概念指数");
    public static readonly Block dp_fx_bk = new Block(54152, "大盘风向");
    public static readonly Block dy_index_bk = new Block(57339, "地域指数");
    public static readonly Block hk_hcg = new Block(9,"红筹股" );
    public static readonly Block hk_gqhg = new Block(10,"国企H股" );
    public static readonly Block hk_hzcfg = new Block(8,"恒指成分股" );
    public static readonly Block hk_main = new Block(61166,"港股主板" );
    public static readonly Block hk_cyb = new Block(61165,"港股创业板" );
    public static readonly Block hk_AllIndex = new Block(52329,"所有指数" );
    public static readonly Block hK_XHIndex = new Block(52332,"香港上市指数" );
    public static readonly Block hK_NDIndex = new Block(52331,"内地上市指数" );
    public static readonly Block hk_CrossIndex = new Block(52330,"跨市场指数" );
    public static readonly Block sh_through = new Block(55689,"沪股通" );
    public static readonly Block hk_nxz = new Block(61161, "港股牛熊证");
    public static readonly Block hk_rgz = new Block(61164, "港股认股证");
    public static readonly Block important_index = new Block(54149,"重要指数" );
    public static readonly Block sh_sz_close_fund = new Block(6, "沪深封闭基金");
    public static readonly Block sh_close_fund = new Block(4, "上海封闭基金");
    public static readonly Block sz_close_fund = new Block(5, "深圳封闭基金");
    public static readonly Block lofs_fund = new Block(61324, "lofs基金");
    public static readonly Block t_zero_fund = new Block(55564, "t+0基金");
    public static readonly Block etf_fund = new Block(53235, "ETF基金");
    public static readonly Block ETFHoldSharesStock = new Block(-42, "持仓股");
    public static readonly Block LGTETF = new Block(50180, "陆股通ETF");
    public static readonly Block LGTXTJJ = new Block(50179, "陆股通信托基金");
    public static readonly Block classification_fund = new Block(55313, "分级基金");
    public static readonly Block shanghai_gold_exchange = new Block(54145, "金交所");
    public static readonly Block london_gold_exchange = new Block(54370, "伦敦金");
    public static readonly Block reits_hs = new Block(51356, "沪深REITs");
    public static readonly Block reits_h = new Block(51121, "上证REITs");
    public static readonly Block reits_s = new Block(51104, "深证REITs");
    public static readonly Block index_futures = new Block(56158, "股指期货");
    public static readonly Block country_futures = new Block(56159, "国债期货");
    /// <summary>
    /// These three positive-id blocks are the keys of NightBlockDic and the only blocks
    /// isNightBlock accepts. They are a separate set from the negative-id exchange blocks they map
    /// to.
    /// </summary>
    public static readonly Block shang_night = new Block(55502, "上期夜盘");
    public static readonly Block da_shang_night = new Block(55501, "大商夜盘");
    public static readonly Block zheng_shang_night = new Block(55500, "郑商夜盘");
    public static readonly Block FuturesSummaryRank = new Block(57301, "期货综合排名");
    public static readonly Block security_otc_fund = new Block(61287, "股票型开放式基金");
    public static readonly Block bond_otc_fund = new Block(61286, "债券型开放式基金");
    public static readonly Block currency_otc_fund = new Block(52771, "货币型开放式基金");
    /// <summary>
    /// The three *_main blocks are not referenced by any predicate in BlockExtension or by either
    /// dictionary here, so isMarketBlock returns false for them and TryGetBlockMarket returns null.
    /// </summary>
    public static readonly Block shang_futures_main = new Block(54156, "上期所");
    public static readonly Block da_shang_futures_main = new Block(54155, "大商所");
    public static readonly Block zheng_shang_futures_main = new Block(54154, "郑商所");
    public static readonly Block foreign_futures = new Block(57300, "外盘期货连续");
    public static readonly Block ShanghaiEngery = new Block(52590, "上能源");
    /// <summary>
    /// The three-argument constructor takes an extra string between the id and the display name.
    /// GolbalExrate through GolbalBigChina and the three Usa*CFG blocks use it; every other block
    /// here uses the two-argument form.
    /// </summary>
    public static readonly Block jinrong_futures = new Block(54153, "Common.jinrong_futures", "金融期货");
    public static readonly Block GolbalExrate = new Block(55493, "Common.Rate", "汇率");
    public static readonly Block GolbalUsa = new Block(48057, "Common.Usa", "美洲");
    public static readonly Block GolbalAsia = new Block(61159, "Common.Asia", "亚太");
    public static readonly Block GolbalEurope = new Block(57297, "Common.Europe", "欧非中东");
    public static readonly Block GolbalShangping = new Block(48058, "Common.Shangping", "商品");
    public static readonly Block GolbalBigChina = new Block(57299, "Common.BigChina", "大中华");
    public static readonly Block index_stock = new Block(198, "指标股");
    public static readonly Block UsaBPCFG = new Block(55722, "Common.UsaBPCFG", "标普成份股");
    public static readonly Block UsaDZCFG = new Block(55720, "Common.UsaDZCFG", "道指成份股");
    public static readonly Block UsaNZCFG = new Block(55721, "Common.UsaNZCFG", "纳指成份股");
    public static readonly Block all_uk_stock = new Block(53249, "全部英股");
    public static readonly Block england_GDR = new Block(52275, "伦交所GDR");
    public static readonly Block cn_GDR = new Block(52147, "沪伦通GDR");
    public static readonly Block already_GDR = new Block(52163, "已发沪伦通");
    /// <summary>
    /// Each entry is a new Block whose id no named field in this class reuses. All 50 ids in the
    /// list are distinct.
    /// </summary>
    public static List<Block> index_stocks_list = new List<Block>()
    {
       new Block(205, "深证100"),
       new Block(52791, "中小100"),
       new Block(52817, "创业板指"),
       new Block(53724, "深证公用"),
       new Block(53725, "深证电信"),
       new Block(53726, "深证信息"),
       new Block(53727, "深证金融"),
       new Block(53728, "深证医药"),
       new Block(53729, "深证消费"),
       new Block(53730, "深证可选"),
       new Block(53731, "深证工业"),
       new Block(53732, "深证材料"),
       new Block(53733, "深证能源"),
       new Block(53734, "中创100"),
       new Block(53735, "中小创新"),
       new Block(53736, "创业板50"),
       new Block(51859, "区块链50"),
       new Block(203, "上证50"),
       new Block(204, "上证180"),
       new Block(52858, "超大盘"),
       new Block(55833, "上证380"),
       new Block(53737, "上证公用"),
       new Block(53738, "上证电信"),
       new Block(53739, "上证信息"),
       new Block(53740, "上证金融"),
       new Block(53741, "上证医药"),
       new Block(53742, "上证消费"),
       new Block(53743, "上证可选"),
       new Block(53744, "上证工业"),
       new Block(53745, "上证材料"),
       new Block(53746, "上证能源"),
       new Block(53747, "上证150"),
       new Block(52134, "科创50"),
       new Block(55442, "中证500"),
       new Block(61322, "沪深300"),
       new Block(53710, "中证公用"),
       new Block(53711, "中证电信"),
       new Block(53712, "中证信息"),
       new Block(53713, "中证金融"),
       new Block(53714, "中证医药"),
       new Block(53715, "中证消费"),
       new Block(53716, "中证可选"),
       new Block(53717, "中证工业"),
       new Block(53718, "中证材料"),
       new Block(53719, "中证能源"),
       new Block(53720, "中证1000"),
       new Block(53721, "中证200"),
       new Block(53722, "中证100"),
       new Block(53723, "中证超大"),
       new Block(48353, "北证50")
    };

    /// <summary>
    /// Starts empty, and nothing in this class adds to it. Each entry pairs a Security with a name
    /// through StockWithName.
    /// </summary>
    public static List<StockWithName> jalsavan_zs = new List<StockWithName>();
    /// <summary>
    /// Plain mutable holder: the parameterless constructor sets nothing, so both properties keep
    /// their default values until a caller assigns them.
    /// </summary>
    public class StockWithName
    {
        public Security security { get; set; }
        public string name { get; set; }

        public StockWithName()
        {
        }
    }

    public static readonly Block xiaogongmu_bonds = new Block(55508, "小公募");
    public static readonly Block ChuangXin_three = new Block(54323, "创新层");
    public static readonly Block JiChu_three = new Block(54322, "基础层");
    public static readonly Block ListedCompany = new Block(56053, "挂牌公司");
    public static readonly Block XieYiZhuangRang_three = new Block(55822, "协议转让");
    public static readonly Block YouXianGu_three = new Block(55707, "优先股");
    /// <summary>
    /// isForeignBlock accepts these six plus Singapore_Sgx and Malaysia_Bmd, eight blocks in all.
    /// London_Lme is not among them, and none of the eight has a BolcktoMarketDic entry.
    /// </summary>
    public static readonly Block NewYork_Nymex = new Block(49226, "纽约NYMEX");
    public static readonly Block NewYork_Comex = new Block(49225, "纽约COMEX");
    public static readonly Block Chicago_Cbot = new Block(49224, "芝加哥CBOT");
    public static readonly Block Chicago_CME = new Block(49223, "芝加哥CME");
    public static readonly Block London_Ice = new Block(52774, "伦敦ICE");
    public static readonly Block NewYork_Ice = new Block(54242, "纽约ICE");
    public static readonly Block Singapore_Sgx = new Block(55547, "新加坡SGX");
    /// <summary>
    /// HongKongFutures, HongKongFuturesIndex and HongKongFuturesStock pass isMarketBlock.
    /// InterestRate and OtherMarket have markets in BolcktoMarketDic but fail that test.
    /// HongKongCommodity and HongKongExchange appear in neither.
    /// </summary>
    public static readonly Block HongKongFutures = new Block(55549, "香港HKEX");
    public static readonly Block HongKongFuturesIndex = new Block(55578, "指数期货");
    public static readonly Block HongKongFuturesStock = new Block(55579, "股票期货");
    public static readonly Block HongKongFuturesInterestRate = new Block(55580, "利率期货");
    public static readonly Block HongKongFuturesOtherMarket = new Block(55581, "其他期货");
    public static readonly Block HongKongCommodity = new Block(51727, "商品期货");
    public static readonly Block HongKongExchange = new Block(51728, "汇率期货");
    public static readonly Block Malaysia_Bmd = new Block(55485, "马来西亚BMD");
    public static readonly Block London_Lme = new Block(52761, "伦敦有色");
    public static readonly Block KCB = new Block(52197, "科创板");
    public static readonly Block cn_KCB = new Block(52157, "科创板");
    public static readonly Block KCB_CDR = new Block(52166, "科创板CDR");
    public static readonly Block Fund_Limit = new Block(51495, "基金涨跌幅");
    public static readonly Block TasSecurities = new Block(51322, "TAS成份合约");

    /// <summary>
    /// There are 41 entries: ids 35–42 for the first eight, then 232–264 with no gaps.
    /// isBlockStockId is true for each of them. readonly stops the field from being reassigned but
    /// still lets callers change the list's contents.
    /// </summary>
    public static readonly List<Block> SystemBlockList = new List<Block>()
    {
        new Block(35, "板块1"),
        new Block(36, "板块2"),
        new Block(37, "板块3"),
        new Block(38, "板块4"),
        new Block(39, "板块5"),
        new Block(40, "板块6"),
        new Block(41, "板块7"),
        new Block(42, "板块8"),
        new Block(232, "板块9"),
        new Block(233, "板块10"),
        new Block(234, "板块11"),
        new Block(235, "板块12"),
        new Block(236, "板块13"),
        new Block(237, "板块14"),
        new Block(238, "板块15"),
        new Block(239, "板块16"),
        new Block(240, "板块17"),
        new Block(241, "板块18"),
        new Block(242, "板块19"),
        new Block(243, "板块20"),
        new Block(244, "板块21"),
        new Block(245, "板块22"),
        new Block(246, "板块23"),
        new Block(247, "板块24"),
        new Block(248, "板块25"),
        new Block(249, "板块26"),
        new Block(250, "板块27"),
        new Block(251, "板块28"),
        new Block(252, "板块29"),
        new Block(253, "板块30"),
        new Block(254, "板块31"),
        new Block(255, "板块32"),
        new Block(256, "板块33"),
        new Block(257, "板块34"),
        new Block(258, "板块35"),
        new Block(259, "板块36"),
        new Block(260, "板块37"),
        new Block(261, "板块38"),
        new Block(262, "板块39"),
        new Block(263, "板块40"),
        new Block(264, "板块41")
    };

    /// <summary>
    /// Only the first eight system blocks are keys. Each value is the id plus 16 as text, so id 35
    /// maps to "51" and id 42 to "58". The keys are new instances, not the ones held in
    /// SystemBlockList, so looking up with a list entry succeeds only if Block's Equals and
    /// GetHashCode compare values rather than references.
    /// </summary>
    public static readonly Dictionary<Block,string> SystemBlockDic = new Dictionary<Block, string>
    {
        {new Block(35, "板块1"), "51"},
        {new Block(36, "板块2"), "52"},
        {new Block(37, "板块3"), "53" },
        {new Block(38, "板块4"), "54"},
        {new Block(39, "板块5"), "55"},
        {new Block(40, "板块6"), "56"},
        {new Block(41, "板块7"), "57"},
        {new Block(42, "板块8"), "58"}
    };

    /// <summary>
    /// OptionRank is the only block IsMultiMarketsBlock accepts. OptionWatchAssist below is
    /// accepted by IsLocalSecuritiesBlock, along with local_securities.
    /// </summary>
    public static readonly Block OptionRank = new Block(-43, "期权排名");

    public static readonly Block OptionWatchAssist = new Block(-44, "期权异动");

    /// <summary>
    /// Boards that 025's market pages list (沪深京 index/connect tabs, 港股, 美股, 可转债). No file
    /// holds their quote-source ids, so they carry client-side ids here: a request for them
    /// returns no rows until the quote-source ids are filled in.
    /// </summary>
    public static readonly Block bjxl_index = new Block(-45, "北证系列指数");
    public static readonly Block HongkongConnectShanghai = new Block(-46, "港股通(沪)");
    public static readonly Block HongkongConnectShenzhen = new Block(-47, "港股通(深)");
    public static readonly Block HGT_Trans_Vol_Top10 = new Block(-48, "沪股通十大成交股");
    public static readonly Block SGT_Trans_Vol_Top10 = new Block(-49, "深股通十大成交股");
    public static readonly Block all_hk_stock = new Block(-50, "全部港股");
    public static readonly Block all_us_stock = new Block(-51, "全部美股");
    public static readonly Block convertible_bonds = new Block(-52, "可转债");

    /// <summary>
    /// This map is declared after the blocks it reads because static initialisers run in textual
    /// order; moved above them, it would capture null keys and values. Its keys are the three night
    /// blocks.
    /// </summary>
    public static readonly Dictionary<Block, Block> NightBlockDic = new Dictionary<Block, Block>
    {
        {shang_night, shang_futures},
        {da_shang_night, da_shang_futures},
        {zheng_shang_night, zheng_shang_futures}
    };

    /// <summary>
    /// Two keys share a market: shang_futures and ShanghaiEngery both map to ShangHaiFutures, so
    /// mapping a Market back to a Block is not one-to-one. The collection initialiser calls Add, so
    /// a duplicate key here would throw while the class is first initialised. Like NightBlockDic,
    /// this map must stay below the fields it reads.
    /// </summary>
    public static readonly Dictionary<Block, Market> BolcktoMarketDic = new Dictionary<Block, Market>
    {
        {shang_futures, Markets.ShangHaiFutures},
        {da_shang_futures, Markets.DaLianFutures},
        {da_shang_avg_futures, Markets.DaLianAvgFutures}, // 大连价格月均值
        {zheng_shang_futures, Markets.ZhengZhouFutures},
        {HongKongFutures, Markets.HongKongFutures},
        {HongKongFuturesIndex,Markets.HongKongFuturesIndex},
        {HongKongFuturesInterestRate,Markets.HongKongFuturesInterestRate},
        {HongKongFuturesStock,Markets.HongKongFuturesStock},
        {HongKongFuturesOtherMarket,Markets.HongKongFuturesOtherMarket},
        {ShanghaiEngery, Markets.ShangHaiFutures},
        {DSTL, Markets.UDFM},
        {ZSTL, Markets.UZFM},
        {GQTL, Markets.UGAM},
        {SHTL, Markets.USAM},
        {SNETL, Markets.UNAM},
        {guang_futures, Markets.GuangZhouFutures},
        {cross_foregin_exchange, Markets.CrossForeignExchange},
        {reverse_foregin_exchange, Markets.ReverseForeignExchange},
        {basic_foregin_exchange, Markets.BasicForeignExchange},
        {VIX, Markets.VIX},
    };
}
