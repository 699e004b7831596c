namespace GalvaRia.Model.Models;

/// <summary>
/// Arbitrage entry in VarietyResponse.arbitrage. price_coefficient is a plain double here, so an
/// unset coefficient reads as 0, not null.
/// </summary>
public class ArbitrageVarietyModel
{
    /// <summary>
    /// 期货商内部 交易市场代码，
    /// 目前与 变幻系统  史度交易通 不一样，需要将 变幻系统的商品和史度交易通的商品进行转换
    /// </summary>
    public string market_code { get; set; }

    /// <summary>
    /// 期货商内部 商品编码
    /// </summary>
    public string variety_code { get; set; }

    /// <summary>
    /// 交易所 合约
    /// </summary>
    public string exchange_variety { get; set; }

    /// <summary>
    /// 商品名称
    /// </summary>
    public string variety_name { get; set; }

    /// <summary>
    /// 报价单位 如：元/克
    /// </summary>
    public string price_unit { get; set; }

    /// <summary>
    /// 报价系数，如果有，则生效
    /// 开仓保证金 = 持仓 * 报价价格 * 系数
    /// </summary>
    public double price_coefficient { get; set; }

    /// <summary>
    /// 交易计量单位 
    /// </summary>
    public string trading_unit { get; set; }

    /// <summary>
    /// 合约数量乘数
    /// </summary>
    public double trade_amount { get; set; }

    /// <summary>
    /// 最小价格跳动量
    /// </summary>
    public double min_change { get; set; }

    /// <summary>
    /// 史度通 交易市场代码
    /// </summary>
    public string market_id { get; set; }

    /// <summary>
    /// 变幻交易通 交易市场代码
    /// </summary>
    public string new_market_id { get; set; }

    /// <summary>
    /// 本地 商品关键词
    /// </summary>
    public string num_market_id { get; set; }

    /// <summary>
    /// 交易所开市时间集合
    /// </summary>
    public List<HuntGoldTradeTime> trade_time { get; set; }
}

public class CompanyInfo
{
    /// <summary>
    /// 公司名称
    /// </summary>
    public string CompanyName { get; set; }

    /// <summary>
    /// 前置系统编号
    /// </summary>
    public string Qsid { get; set; }

    /// <summary>
    /// 前置编号
    /// </summary>
    public string Number { get; set; }

    /// <summary>
    /// 公司LOGO（URL）
    /// </summary>
    public string Logo { get; set; }

    /// <summary>
    /// 客服电话
    /// </summary>
    public string CustomerPhone { get; set; }

    /// <summary>
    /// 安卓渠道标识
    /// </summary>
    public string AndroidChannel { get; set; }

    /// <summary>
    /// IOS渠道标识
    /// </summary>
    public string IosChannel { get; set; }

    /// <summary>
    /// 客户省份
    /// </summary>
    public string Province { get; set; }

    /// <summary>
    /// 公司名称拼音
    /// </summary>
    public string CompanyPinyin { get; set; }

    /// <summary>
    /// 首字母
    /// </summary>
    public string FirstLetter { get; set; }

    /// <summary>
    /// 公司简称
    /// </summary>
    public string label { get; set; }

    /// <summary>
    /// 描述信息
    /// </summary>
    public string Description { get; set; }
}

/// <summary>
/// One entry of FuturesCondition.listitem; can_stop and can_condition are ints and are not
/// interpreted here.
/// </summary>
public class ConditionItem
{
    public string company_id { get; set; }
    public string qs_id { get; set; }
    public string wt_id { get; set; }
    public int can_stop { get; set; }
    public int can_condition { get; set; }
    public string condition_type { get; set; }
    public string gateway_address { get; set; }
}

public class ConditionServerInfo
{
    /// <summary>
    /// 开户服务地址
    /// </summary>
    public List<string> AddressList { get; set; }
}
/// <summary>
/// Converts between ConditionValidPeriod values, display labels, list positions and day counts;
/// unknown input falls back to Default or to the forever label.
/// </summary>
public static class ConditionValidPeriods
{
    /// <summary>
    /// Changing Default moves the fallback of IndexOf, FromValidDays and FromDisplayName, but
    /// GetDisplayName keeps returning the forever label for unknown periods.
    /// </summary>
    public const ConditionValidPeriod Default = ConditionValidPeriod.Forever;

    /// <summary>
    /// Position of the period in DisplayOrder, for selecting a list entry. With the current order
    /// Forever is 0 and ThirtyDays is 3.
    /// </summary>
    public static int IndexOf(ConditionValidPeriod period)
    {
        // Stays 0 if Default is not in DisplayOrder.
        int defaultIndex = 0;
        for (int index = 0; index < DisplayOrder.Count; index++)
        {
            if (DisplayOrder[index] == period)
            {
                return index;
            }

            // Records Default's position while scanning, so a period missing from the list returns
            // it after the loop ends.
            if (DisplayOrder[index] == Default)
            {
                defaultIndex = index;
            }
        }

        return defaultIndex;
    }

    public static string GetDisplayName(ConditionValidPeriod period)
        => period switch
        {
            ConditionValidPeriod.CurrentTradingDay => "当日有效",
            ConditionValidPeriod.TenDays => "10日",
            ConditionValidPeriod.ThirtyDays => "30日",
            ConditionValidPeriod.Forever => "永久有效",
            _ => "永久有效"
        };

    public static string GetDisplayName(int validDays)
    {
        // A count equal to a defined enum value takes that value's label; any other positive count
        // n shows as n followed by 日; zero or negative shows the forever label.
        return Enum.IsDefined(typeof(ConditionValidPeriod), validDays)
            ? GetDisplayName((ConditionValidPeriod)validDays)
            : validDays > 0 ? validDays + "日" : "永久有效";
    }

    public static ConditionValidPeriod FromValidDays(int validDays)
    {
        // Unlike GetDisplayName(int), an undefined count of any sign maps to Default, so a custom
        // day count does not survive conversion to the enum.
        return Enum.IsDefined(typeof(ConditionValidPeriod), validDays)
            ? (ConditionValidPeriod)validDays
            : Default;
    }

    /// <summary>
    /// Matches only the four exact labels; a custom "n日" label from GetDisplayName(int), any other
    /// string and null all give Default.
    /// </summary>
    public static ConditionValidPeriod FromDisplayName(string displayName)
        => displayName switch
        {
            "当日有效" => ConditionValidPeriod.CurrentTradingDay,
            "10日" => ConditionValidPeriod.TenDays,
            "30日" => ConditionValidPeriod.ThirtyDays,
            "永久有效" => ConditionValidPeriod.Forever,
            _ => Default
        };

    /// <summary>
    /// Order shown to the user. IndexOf returns positions in this list, so reordering changes which
    /// index each period maps to.
    /// </summary>
    public static IReadOnlyList<ConditionValidPeriod> DisplayOrder { get; } =
    [
        ConditionValidPeriod.Forever,
        ConditionValidPeriod.CurrentTradingDay,
        ConditionValidPeriod.TenDays,
        ConditionValidPeriod.ThirtyDays
    ];
}

public class FuturesCondition
{
    public List<ConditionItem>? listitem { get; set; }

    public string? successmsg { get; set; }

    public string? successcode { get; set; }
}

public class FutureWebFileInfo
{
    public string file_name { get; set; }

    public string file_md5 { get; set; }

    public string file_key { get; set; }
}

public class FutureWebFileRsp
{
    public FutureWebFileInfo data { get; set; }

    public string code { get; set; }

    public string msg { get; set; }
}

/// <summary>
/// Unlike HuntGoldResponse&lt;T&gt;, errors arrive in errorcode and errormsg, and the items sit one
/// level deeper, in result.list.
/// </summary>
public class HuntGoldInfos<T>
{
    /// <summary>
    /// 错误代码
    /// </summary>
    public string errorcode { get; set; }
    /// <summary>
    /// 错误消息
    /// </summary>
    public string errormsg { get; set; }
    /// <summary>
    /// 成功返回消息
    /// </summary>
    public HuntGoldList<T> result { get; set; }
}

public class HuntGoldList<T>
{
    public List<T> list { get; set; }
}

/// <summary>
/// price_coefficient is nullable only on option entries; HuntGoldVariety and ArbitrageVarietyModel
/// use a plain double that defaults to 0.
/// </summary>
public class HuntGoldOptionVariety
{
    /// <summary>
    /// 商品代码
    /// </summary>
    public string variety_code { get; set; }

    /// <summary>
    /// 交易所 合约
    /// </summary>
    public string exchange_variety { get; set; }

    /// <summary>
    /// 商品简称
    /// </summary>
    public string variety_name { get; set; }

    /// <summary>
    /// 交易市场名称
    /// </summary>
    public string market_name { get; set; }

    /// <summary>
    /// 史度通 交易市场代码
    /// </summary>
    public string market_id { get; set; }

    /// <summary>
    /// 变幻交易通 交易市场代码
    /// </summary>
    public string market_code { get; set; }

    /// <summary>
    /// 合约数量乘数
    /// </summary>
    public double trade_amount { get; set; }

    /// <summary>
    /// 交易单位
    /// </summary>
    public string trade_unit { get; set; }

    /// <summary>
    /// 报价单位
    /// </summary>
    public string price_unit { get; set; }

    /// <summary>
    /// 报价系数
    /// </summary>
    public double? price_coefficient { get; set; }

    /// <summary>
    /// 最小价格跳动量
    /// </summary>
    public double min_change { get; set; }

    /// <summary>
    /// 本地 交易市场代码
    /// </summary>
    public string new_market_id { get; set; }

    /// <summary>
    /// 本地 商品关键词
    /// </summary>
    public string num_market_id { get; set; }

    /// <summary>
    /// 交易所开市时间集合
    /// </summary>
    public List<HuntGoldTradeTime> trade_time { get; set; }
}

/// <summary>
/// Non-generic variant whose data is one VarietyResponse; HuntGoldResponse&lt;T&gt; has the same
/// code and msg but data is a list.
/// </summary>
public class HuntGoldResponse
{
    /// <summary>
    /// 状态码
    /// </summary>
    public string code { get; set; }

    /// <summary>
    /// 请求状态对应的文案
    /// </summary>
    public string msg { get; set; }

    /// <summary>
    /// 支持交易的商品列表
    /// </summary>
    public VarietyResponse data { get; set; }
}

/// <summary>
/// Futures, options and arbitrage products come in three lists of three different element types;
/// updateTime stays a raw string.
/// </summary>
public class VarietyResponse
{
    /// <summary>
    /// 商品列表最近更新时间
    /// </summary>
    public string updateTime { get; set; }
    /// <summary>
    /// 期货商品信息列表
    /// </summary>
    public List<HuntGoldVariety> trade_contract { get; set; }
    /// <summary>
    /// 期权商品列表
    /// </summary>
    public List<HuntGoldOptionVariety> option { get; set; }
    /// <summary>
    /// 套利商品列表
    /// </summary>
    public List<ArbitrageVarietyModel> arbitrage { get; set; }
}

public class HuntGoldResponse<T>
{
    /// <summary>
    /// 状态码
    /// </summary>
    public string code { get; set; }

    /// <summary>
    /// 请求状态对应的文案
    /// </summary>
    public string msg { get; set; }

    /// <summary>
    /// 商品列表集合
    /// </summary>
    public List<T> data { get; set; }
}

/// <summary>
/// begin, close and type are kept as raw strings and are not parsed by this class.
/// </summary>
public class HuntGoldTradeTime
{
    /// <summary>
    /// 开始时间
    /// </summary>
    public string begin { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public string close { get; set; }

    /// <summary>
    /// 类型1，2，3
    /// </summary>
    public string type { get; set; }
}

public class HuntGoldVariety
{
    /// <summary>
    /// 交易市场名称
    /// </summary>
    public string market_name { get; set; }

    /// <summary>
    /// 史度通 交易市场代码
    /// </summary>
    public string market_id { get; set; }

    /// <summary>
    /// 变幻交易通 交易市场代码
    /// </summary>
    public string market_code { get; set; }

    /// <summary>
    /// 商品简称
    /// </summary>
    public string variety_name { get; set; }

    /// <summary>
    /// 商品代码
    /// </summary>
    public string variety_code { get; set; }

    /// <summary>
    /// 交易所 合约
    /// </summary>
    public string exchange_variety { get; set; }

    /// <summary>
    /// 报价单位
    /// </summary>
    public string price_unit { get; set; }

    /// <summary>
    /// 最小价格跳动量
    /// </summary>
    public double min_change { get; set; }

    /// <summary>
    /// 交易单位
    /// </summary>
    public string trade_unit { get; set; }

    /// <summary>
    /// 合约数量乘数
    /// </summary>    
    public double trade_amount { get; set; }

    /// <summary>
    /// 报价系数，如果有，则生效
    /// 开仓保证金 = 持仓 * 报价价格 * 系数
    /// </summary>
    public double price_coefficient { get; set; }

    /// <summary>
    /// 本地 交易市场代码
    /// </summary>
    public string new_market_id { get; set; }

    /// <summary>
    /// 本地 商品关键词
    /// </summary>
    public string num_market_id { get; set; }

    /// <summary>
    /// 交易所开市时间集合
    /// </summary>
    public List<HuntGoldTradeTime> trade_time { get; set; }
}

public class InactiveContractInfo
{
    /// <summary>
    /// 品种唯一表示码
    /// </summary>
    public string variety { get; set; }

    /// <summary>
    /// 商品交易代码
    /// </summary>
    public string contract_code { get; set; }

    /// <summary>
    /// 品种识别码
    /// </summary>
    public string ifind_code { get; set; }

    /// <summary>
    /// 市场唯一标识符
    /// </summary>
    public string market_id { get; set; }
}

public class InactiveContractInfoRsp
{
    public List<InactiveContractInfo> data { get; set; }

    public string code { get; set; }
    public string msg { get; set; }
}

public class OperationUrl
{
    /// <summary>
    /// 菜单id
    /// </summary>
    public string Id { get; set; }

    /// <summary>
    /// 菜单显示名称
    /// </summary>
    public string DisplayName { get; set; }

    /// <summary>
    /// 菜单地址
    /// </summary>
    public string Url { get; set; }

    /// <summary>
    /// 菜单类型，NORMAL-常规，FROM-来自变幻系列的菜单
    /// </summary>
    public string Type { get; set; }

    /// <summary>
    /// 是否可用,1-可用
    /// </summary>
    public int IsAvailable { get; set; }
}

public class ServerApiInfo
{
    /// <summary>
    /// 排序ID
    /// </summary>
    public int sort_id { get; set; }

    /// <summary>
    /// 内部标识
    /// </summary>
    public int gateway_id { get; set; }

    /// <summary>
    /// 名称（满足折叠），服务中普通名称
    /// </summary>
    public string gateway_name { get; set; }

    /// <summary>
    /// 内部交互的服务ip
    /// </summary>
    public string trade_ip { get; set; }

    /// <summary>
    /// 替换前置地址
    /// </summary>
    public string quote_ip { get; set; }

    /// <summary>
    /// 查询行情服务ip
    /// </summary>
    public string query_ip { get; set; }

    /// <summary>
    /// 展示给用户的服务，一般是域名
    /// </summary>
    public string display_ip { get; set; }

    /// <summary>
    /// 是否fens
    /// </summary>
    public string is_fens { get; set; }

    /// <summary>
    /// IsShow treats 1 and 2 as visible; any other value, including 0 when the field is never set,
    /// hides this gateway.
    /// </summary>
    public int is_available { get; set; }


    /// <summary>
    /// 是否显示公司
    /// </summary>
    public bool IsShow()
    {
        return is_available == 1 || is_available == 2;
    }

}

public class ServerCompany
{
    public string company_name { get; set; }
    public string company_id { get; set; }

    /// <summary>
    /// Same rule as the gateway: only 1 and 2 make IsShow true.
    /// </summary>
    public int is_available { get; set; }

    public string app_id { get; set; }

    /// <summary>
    /// 前置系统编号
    /// </summary>
    public string qs_id { get; set; }

    public List<ServerCounter> counter_list { get; set; }

    /// <summary>
    /// 是否显示公司
    /// </summary>
    public bool IsShow()
    {
        return is_available == 1 || is_available == 2;
    }
}

public class ServerCounter
{
    /// <summary>
    /// /排序ID
    /// </summary>
    public int sort_id { get; set; }

    /// <summary>
    /// 内部标识
    /// </summary>
    public int counter_id { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string counter_name { get; set; }

    /// <summary>
    /// 柜台类型
    /// </summary>
    public string counter_type { get; set; }

    /// <summary>
    /// 授权码
    /// </summary>
    public string auth_code { get; set; }

    /// <summary>
    /// 前置编号：柜台编号对应交易服务器BrokerId
    /// </summary>
    public string broker_id { get; set; }

    /// <summary>
    /// Only 1 and 2 make IsShow true for the counter; 0, the default, hides it.
    /// </summary>
    public int is_available { get; set; }

    /// <summary>
    /// 委托方式，2：新脱机，1：旧脱机
    /// </summary>
    public string entrust_way { get; set; }

    /// <summary>
    /// 带后缀的证书文件名
    /// </summary>
    public string file_name_with_extension { get; set; }

    public string extension { get; set; }

    public string wt_id { get; set; }

    /// <summary>
    /// 证书缓存KEY用于调用文件下载接口
    /// </summary>
    public string cert_file_key { get; set; }

    /// <summary>
    /// 服务器列表，用于是否折叠判断以及 行情 指引跳转使用
    /// </summary>
    public List<ServerApiInfo> gateway_list { get; set; }

    /// <summary>
    /// 是否显示柜台
    /// </summary>
    public bool IsShow()
    {
        return is_available == 1 || is_available == 2;
    }
}

public class TradeDateSpan
{
    public DateTime start;
    public DateTime stop;
    /// <summary>
    /// Parses with DateTime.Parse under the current culture, so the same text can read differently
    /// under other regional settings; text it cannot read throws FormatException.
    /// </summary>
    public TradeDateSpan(string today_start_string, string today_stop_string)
    {
        start = DateTime.Parse(today_start_string);
        stop = DateTime.Parse(today_stop_string);
    }

    public static TradeDateSpan from_field_string(string start_string, string stop_string)
    {
        // Needs exactly twelve digits: four for the year, then two each for month, day, hour and
        // minute, no seconds. Anything else throws FormatException; the result has Kind
        // Unspecified.
        var start_time = DateTime.ParseExact(start_string, "yyyyMMddHHmm", System.Globalization.CultureInfo.CurrentCulture);
        var stop_time = DateTime.ParseExact(stop_string, "yyyyMMddHHmm", System.Globalization.CultureInfo.CurrentCulture);
        return new TradeDateSpan(start_time, stop_time);
    }

    public TradeDateSpan(DateTime start, DateTime stop)
    {
        this.start = start;
        this.stop = stop;
    }
}

public class UpdatePackageFileInfo
{
    public string checksum { get; set; }
    public string file_name { get; set; }

    public List<string> file_address { get; set; }
}

public class UpdatePackageInfo
{
    public string package_version { get; set; }
    public string package_type { get; set; }
    public string package_strategy { get; set; }
    public string package_desc { get; set; }
    public string app_code { get; set; }

    public UpdatePackageFileInfo file_info { get; set; }
    public string result_flow { get; set; }
    public string company_site_url { get; set; }

    public string newest_install_package_address { get; set; }
    public string target_version_install_package_address { get; set; }
}

public class UpdatePackageResponse
{
    public UpdatePackageInfo data { get; set; }

    /// <summary>
    /// An int, whereas the other responses carry their code as a string.
    /// </summary>
    public int status_code { get; set; }

    public string status_msg { get; set; }
}

/// <summary>
/// code is a string, so success is the text "200", not the number.
/// </summary>
public class WebResult<T>
{
    /// <summary>
    /// 成功返回消息
    /// </summary>
    public List<T> data { get; set; }
    /// <summary>
    /// 返回码，200表示成功
    /// </summary>
    public string code { get; set; }
    /// <summary>
    /// 提示消息
    /// </summary>
    public string msg { get; set; }
}
